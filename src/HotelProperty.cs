/*
 * Maps supplier hotel data onto the engine's own hotels. The static hotel table is read from an
 * XML file and cut down to the rows of one city, and a search stay's supplier hotel code is then
 * looked up in a code-to-row map to attach the engine's code, name and address. Supplier
 * categories become digit-only star ratings, supplier board names become one of the five master
 * board names, and room names are joined for display.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace HotelBookingEngine
{
    public class HotelStaticData
    {
        public string GTCityId { get; set; }

        /// <summary>
        /// The engine's hotel static data of this city: HotelCode, HotelName, Address, CityName, GTCityId and one column a supplier.
        /// </summary>
        public DataSet GetHotelDetailCityWise()
        {
            // The file name comes from the HotelStaticDataFile setting, or HotelStaticData.xml
            // when the setting is absent, resolved against the application's base directory.
            string path = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["HotelStaticDataFile"] ?? "HotelStaticData.xml");
            DataSet ds = new DataSet();
            ds.ReadXml(path);
            // Select() returns an array copy, so rows can be deleted while looping; Delete only
            // marks each row, and AcceptChanges removes the marked rows. Only the first table is
            // filtered.
            foreach (DataRow row in ds.Tables[0].Select())
            {
                if (Convert.ToString(row["GTCityId"]) != GTCityId)
                    row.Delete();
            }
            ds.AcceptChanges();
            return ds;
        }

        public static IEnumerable<List<T>> CartesianProduct<T>(List<List<T>> lists)
        {
            // Starts from a single empty combination and extends every combination with every item
            // of the next list. For example, [[a,b],[1,2]] gives [a,1], [a,2], [b,1], [b,2]. No
            // lists give one empty combination, and any empty list gives none. Evaluation is
            // deferred, so every enumeration rebuilds the lists.
            IEnumerable<List<T>> result = new[] { new List<T>() };
            foreach (List<T> list in lists)
                result = result.SelectMany(prefix => list, (prefix, item) => new List<T>(prefix) { item });
            return result;
        }
    }

    public static class HotelProperty
    {
        public static void GetCommonHotelInfo_V1(Dictionary<string, DataRow> codeToRowMap, ref HotelSearchRS response, ref HotelStay stay, string supplierColumn)
        {
            string code = stay.BasicPropertyInfo.HotelCode;
            DataRow row;
            // The stay's code is taken as the supplier's hotel code and looked up in the map.
            if (!codeToRowMap.TryGetValue(code, out row))
            {
                // An unmatched hotel keeps an empty engine part, so "H1" becomes "|H1", and its
                // name and address are left as they were.
                stay.BasicPropertyInfo.HotelCode = "|" + code;
                return;
            }
            // The engine code and the supplier code are joined with a bar, for example "123|H1".
            stay.BasicPropertyInfo.HotelCode = row["HotelCode"] + "|" + code;
            stay.BasicPropertyInfo.HotelName = Convert.ToString(row["HotelName"]);
            stay.BasicPropertyInfo.Address = new AddressType
            {
                AddressLines = new string[] { Convert.ToString(row["Address"]) },
                CityName = Convert.ToString(row["CityName"])
            };
        }

        public static string GetStarRating(string category)
        {
            // Keeps only the digits of the category, so "4 estrellas" gives "4" and text with no
            // digits gives an empty string.
            return new string(category.Where(char.IsDigit).ToArray());
        }

        public static void GetCityInfo(ref HotelRoomRS roomRS, HotelCity city)
        {
            // A city name that the room response already has is kept.
            if (string.IsNullOrEmpty(roomRS.CityName))
                roomRS.CityName = city.CityName;
        }
    }

    public static class MapHotelBoardBasis
    {
        private static readonly string[] MasterBoards = { "Room Only", "Bed & Breakfast", "Half Board", "Full Board", "All Inclusive" };

        private static string Normalize(string name)
        {
            // Upper-casing and replacing & with AND let "Bed & Breakfast" and "bed and breakfast"
            // compare equal.
            return name.ToUpper().Replace("&", "AND");
        }

        public static string GetMappedBoardBasis(string name)
        {
            // Returns the first master name, in array order, that the supplier's name starts with
            // once both are normalized. For example, "HALF BOARD PLUS" gives "Half Board". With no
            // match the supplier's name comes back unchanged.
            return MasterBoards.FirstOrDefault(m => Normalize(name).StartsWith(Normalize(m))) ?? name;
        }

        public static bool IsMasterBoardBasis(string name)
        {
            // An exact match that ignores case but skips the & normalization, so "Bed and
            // Breakfast" is not counted as a master name here.
            return MasterBoards.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class HotelRoomsInfo
    {
        public static string GetHotelRoomInfo(List<string> names)
        {
            return string.Join(", ", names);
        }
    }
}
