/*
 * Shared services for the engine's suppliers. Audit keeps supplier XML, per-trace log files and
 * booking records as files under one configured folder. Credentials picks an agent's login for a
 * supplier code, and the serializer helpers turn objects to and from XML with XmlSerializer. Audit
 * holds no state besides a lock: every call rebuilds the folder path from configuration. A
 * booking's record and its copied files all land under Bookings/<fileBookingId> in that folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using HotelBookingEngine;

namespace Core
{
    public enum EventType
    {
        Search,
        Room,
        PreBook,
        Book,
        Cancel
    }

    /// <summary>
    /// The engine's store of supplier requests, responses and logs: files under the AuditFolder setting.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// Guards only the log appends, and only against threads of this process.
        /// </summary>
        private static readonly object LogLock = new object();
        private static string Folder
        {
            // A relative AuditFolder setting is resolved against the application's base directory,
            // while an absolute one is used as it stands, since Path.Combine keeps a rooted second
            // part; with no setting the folder is "Audit".
            get { return Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["AuditFolder"] ?? "Audit"); }
        }

        /// <summary>
        /// The key is a path relative to the audit folder and may hold subfolders, for example
        /// "Bookings/F1/Booking.xml".
        /// </summary>
        public static void SaveXml(string key, string text)
        {
            string path = Path.Combine(Folder, key);
            // File.WriteAllText does not create folders, so the key's folder is made first; doing
            // so when it already exists is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null text still creates the file, left empty.
            File.WriteAllText(path, text ?? string.Empty);
        }

        public static string FetchHotelXml(string key)
        {
            // A missing key gives an empty string rather than null or an exception, so callers
            // test for emptiness.
            return IsExist(key) ? File.ReadAllText(Path.Combine(Folder, key)) : string.Empty;
        }

        public static bool IsExist(string key)
        {
            return File.Exists(Path.Combine(Folder, key));
        }

        public static void Add(string traceId, string eventType, string message, string detail, string supplier, bool success, string request = "", string response = "", int supplierCount = 0, int parseCount = 0)
        {
            // The two counts are appended to the message, so "Search done" with counts 12 and 10
            // is logged as "Search done (supplier hotels 12, parsed 10)".
            HotelBookingLog(traceId, eventType, message + " (supplier hotels " + supplierCount + ", parsed " + parseCount + ")", detail, supplier, success);
        }

        public static void HotelBookingLog(string traceId, string eventType, string message, string detail, string supplier, bool success)
        {
            // One tab-separated line per entry: round-trip local timestamp, event, supplier,
            // success flag, message and detail. Newlines in the detail become spaces, so every
            // entry stays on one line.
            string line = string.Join("\t", DateTime.Now.ToString("o"), eventType, supplier, success, message, detail.Replace(Environment.NewLine, " "));
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
                // Each trace id has its own file under Logs, which is what lets CopyLogsByTraceId
                // find a trace's logs by name.
                File.AppendAllText(Path.Combine(Folder, "Logs", traceId + ".log"), line + Environment.NewLine);
            }
        }

        public static void InsertBookingDetail(string fileBookingId, string traceId, string supplier, string userName, string status, string supplierRQ, string supplierRS, string bookRQ, string bookRS, string supplierName)
        {
            // The supplier and engine requests and responses are stored as element text, so any
            // XML in them is escaped rather than nested.
            XElement booking = new XElement("Booking",
                new XElement("FileBookingId", fileBookingId), new XElement("TraceId", traceId), new XElement("Supplier", supplier),
                new XElement("UserName", userName), new XElement("Status", status), new XElement("SupplierRQ", supplierRQ),
                new XElement("SupplierRS", supplierRS), new XElement("BookRQ", bookRQ), new XElement("BookRS", bookRS), new XElement("SupplierName", supplierName));
            SaveXml(Path.Combine("Bookings", fileBookingId, "Booking.xml"), booking.ToString());
        }

        public static void CopyLogsByTraceId(string traceId, string fileBookingId, string supplier)
        {
            string target = Path.Combine(Folder, "Bookings", fileBookingId);
            // Looks through the whole audit tree for files whose names contain the trace id and
            // copies each one under the booking's folder, keeping its relative path; for example
            // Logs/T1.log becomes Bookings/F1/Logs/T1.log. Files already under that booking folder
            // are skipped, so a second call does not copy the copies.
            foreach (string file in Directory.GetFiles(Folder, "*" + traceId + "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(target)).ToList())
                SaveXml(Path.Combine("Bookings", fileBookingId, Path.GetRelativePath(Folder, file)), File.ReadAllText(file));
        }

        public static string SerializeError(string message, string traceId)
        {
            return new XElement("Error", new XElement("TraceId", traceId), new XElement("Message", message)).ToString();
        }
    }

    public static class Credentials
    {
        /// <summary>
        /// Fills the three ref values from the first mapping whose SupplierCode equals supplierCode
        /// and returns true. A null list or no match returns false and leaves the ref values as
        /// they were.
        /// </summary>
        public static bool getCredentials(List<AgentSupplierMapping> mappings, ref string userName, ref string password, ref string branch, string traceId, string supplierCode, bool reserved)
        {
            AgentSupplierMapping mapping = mappings?.FirstOrDefault(m => m.SupplierCode == supplierCode);
            if (mapping == null)
                return false;
            userName = mapping.UserName;
            password = mapping.Password;
            branch = mapping.Branch;
            return true;
        }
    }

    public static class EncryptDecryptData
    {
        public static string Encode(string text)
        {
            // Plain Base64 of the UTF-8 bytes, reversible by Decode without any key. Decode throws
            // FormatException on text that is not Base64.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }

    public class SerializeDeserialize<T>
    {
        /// <summary>
        /// XmlSerializer reports malformed or mismatched XML as an InvalidOperationException; that
        /// case gives default(T), which is null for the request classes. A null string still
        /// throws, from StringReader, since only that one exception is caught.
        /// </summary>
        public T DeserializeData(string xml)
        {
            try
            {
                using (StringReader reader = new StringReader(xml))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return default(T);
            }
        }
    }

    public static class SerializeExtensions
    {
        public static string Serialize<T>(this T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                // Serializes with the static type T, including the XML declaration that
                // XmlSerializer writes by default.
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(this string xml)
        {
            return new SerializeDeserialize<T>().DeserializeData(xml);
        }
    }
}
