// A stand-in for the Restel supplier's XML server, not the supplier's code: it answers the requests that
// src/Restel.cs writes, in the shapes of restel-wire.md (shared folder), computed from inventory.xml.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace RestelServer
{
    public class SupplierServer
    {
        private class Booking
        {
            public XElement Hotel;
            public List<string> Lins;
            public string Short;
            public bool Cancelled;
        }

        private readonly XElement inventory = XElement.Load(Path.Combine(AppContext.BaseDirectory, "inventory.xml"));
        private readonly Dictionary<string, Booking> bookings = new Dictionary<string, Booking>();
        private int lastLocator = 1000;

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            new SupplierServer().Start(prefix);
            Console.WriteLine("Restel stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            XElement answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                answer = Answer(context.Request.QueryString, XElement.Parse(HttpUtility.ParseQueryString(body)["xml"]));
            }
            catch (Exception ex)
            {
                answer = new XElement("respuesta", new XElement("error", ex.Message));
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>" + answer.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement Answer(NameValueCollection query, XElement peticion)
        {
            string tipo = (string)peticion.Element("tipo");
            XElement p = peticion.Element("parametros");
            XElement respuesta = new XElement("respuesta", new XElement("tipo", tipo));
            if (!inventory.Elements("user").Any(u => u.Attributes().All(a => a.Value == query[a.Name.LocalName])))
                respuesta.Add(new XElement("error", "Invalid credentials"));
            else if (tipo == "110")
                respuesta.Add(Availability(p));
            else if (tipo == "15")
                respuesta.Add(new XElement("parametros", HotelInformation(HotelByCode((string)p.Element("codigo")))));
            else if (tipo == "24")
                respuesta.Add(new XElement("parametros", new XElement("observaciones", (string)HotelOf(Lins(p).First()).Element("remark"))));
            else if (tipo == "144")
                respuesta.Add(new XElement("parametros", Policy(Lins(p).First())));
            else if (tipo == "202")
                respuesta.Add(Reserve(p));
            else if (tipo == "3")
                respuesta.Add(Confirm(p));
            else if (tipo == "142")
            {
                Booking booking = bookings[(string)p.Element("localizador")];
                respuesta.Add(new XElement("parametros", p.Element("localizador"), Policy(booking.Lins[0])));
            }
            else if (tipo == "401")
                respuesta.Add(Cancel(p));
            else
                respuesta.Add(new XElement("error", "Unknown tipo " + tipo));
            return respuesta;
        }

        private XElement Availability(XElement p)
        {
            DateTime from = DateTime.ParseExact((string)p.Element("fechaentrada"), "MM/dd/yyyy", CultureInfo.InvariantCulture);
            DateTime to = DateTime.ParseExact((string)p.Element("fechasalida"), "MM/dd/yyyy", CultureInfo.InvariantCulture);
            if (from < DateTime.Today)
                return new XElement("error", "Check-in date cannot be earlier than the current date.");
            List<string> paxes = p.Elements().Where(e => e.Name.LocalName.StartsWith("paxes")).Select(e => e.Value).Distinct().ToList();
            List<XElement> hots = new List<XElement>();
            foreach (XElement hotel in inventory.Elements("hotel").Where(h => (string)h.Attribute("province") == (string)p.Element("provincia")))
            {
                XElement res = new XElement("res");
                foreach (string pax in paxes)
                {
                    int[] count = pax.Split('-').Select(int.Parse).ToArray();
                    res.Add(new XElement("pax", new XAttribute("cod", pax),
                        hotel.Elements("room").Where(r => (int)r.Attribute("adults") >= count[0] && (int)r.Attribute("children") >= count[1]).Select(room =>
                            new XElement("hab", room.Attribute("cod"), room.Attribute("desc"), room.Elements("price").Select(price =>
                            {
                                string lin = string.Join("#", hotel.Attribute("cod").Value, "1", room.Attribute("cod").Value, price.Attribute("board").Value, from.ToString("yyyyMMdd"), to.ToString("yyyyMMdd"), pax);
                                string amount = Price(lin).ToString("0.00", CultureInfo.InvariantCulture);
                                return new XElement("reg", new XAttribute("cod", price.Attribute("board").Value), new XAttribute("prr", amount), new XAttribute("pvp", amount),
                                    new XAttribute("div", "EU"), new XAttribute("esr", "OK"), new XAttribute("nr", "0"), new XElement("lin", lin));
                            })))));
                }
                if (res.Elements("pax").All(x => x.HasElements))
                    hots.Add(new XElement("hot", new[] { "cod", "nom", "dir", "pob", "cat", "foto", "lat", "lon", "desc" }.Select(a => new XElement(a, (string)hotel.Attribute(a))), res));
            }
            return new XElement("param", new XElement("hotls", new XAttribute("num", hots.Count), hots));
        }

        private XElement HotelInformation(XElement hotel)
        {
            return new XElement("hotel",
                new XElement("direccion", (string)hotel.Attribute("dir")), new XElement("telefono", (string)hotel.Attribute("phone")),
                new XElement("mail", (string)hotel.Attribute("mail")), new XElement("categoria", (string)hotel.Attribute("cat")),
                new XElement("checkin", (string)hotel.Attribute("checkin")), new XElement("checkout", (string)hotel.Attribute("checkout")),
                new XElement("fotos", new XElement("foto", (string)hotel.Attribute("foto"))),
                new XElement("servicios", hotel.Elements("service").Select(s => new XElement("servicio", new XElement("desc_serv", s.Value)))),
                new XElement("servicios_habitacion", hotel.Elements("roomservice").Select(s => new XElement("servicio_habitacion", new XElement("descripciones", s.Value)))));
        }

        // The hotel's cancellation rule for the arrival date of a lin.
        private XElement Policy(string lin)
        {
            XElement rule = HotelOf(lin).Element("rule");
            DateTime arrival = DateTime.ParseExact(lin.Split('#')[4], "yyyyMMdd", CultureInfo.InvariantCulture);
            return new XElement("politicaCanc", new XAttribute("fecha", arrival.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                new XElement("dias_antelacion", (string)rule.Attribute("days")), new XElement("noches_gasto", (string)rule.Attribute("nights")),
                new XElement("estCom_gasto", (string)rule.Attribute("percent")));
        }

        private XElement Reserve(XElement p)
        {
            List<string> lins = Lins(p.Element("res"));
            string locator = (++lastLocator).ToString();
            bookings[locator] = new Booking { Hotel = HotelByCode((string)p.Element("codigo_hotel")), Lins = lins };
            return new XElement("parametros", new XElement("estado", "00"), new XElement("n_localizador", locator),
                new XElement("importe_total_reserva", lins.Sum(Price).ToString("0.00", CultureInfo.InvariantCulture)), new XElement("divisa_total", "EU"));
        }

        private XElement Confirm(XElement p)
        {
            Booking booking = bookings[(string)p.Element("localizador")];
            if ((string)p.Element("accion") != "AE" || booking.Short != null)
                return new XElement("parametros", new XElement("estado", "01"));
            string locator = "RS" + (++lastLocator);
            booking.Short = "S" + lastLocator;
            bookings[locator] = booking;
            XElement hotel = booking.Hotel;
            return new XElement("parametros", new XElement("estado", "00"), new XElement("localizador", locator), new XElement("localizador_corto", booking.Short),
                new XElement("observaciones", new XElement("collects", new XElement("collect",
                    new XElement("address", (string)hotel.Attribute("dir")), new XElement("zip_code", (string)hotel.Attribute("zip")),
                    new XElement("city", (string)hotel.Attribute("pob")), new XElement("province", (string)hotel.Attribute("province")),
                    new XElement("country", (string)hotel.Attribute("country")), new XElement("phone", (string)hotel.Attribute("phone")),
                    new XElement("hours", hotel.Attribute("checkin").Value + "-" + hotel.Attribute("checkout").Value)))));
        }

        private XElement Cancel(XElement p)
        {
            Booking booking;
            if (!bookings.TryGetValue((string)p.Element("localizador_largo"), out booking) || booking.Short != (string)p.Element("localizador_corto") || booking.Cancelled)
                return new XElement("parametros", new XElement("estado", "01"), new XElement("localizador_baja", "Error: no confirmed booking with these locators"));
            booking.Cancelled = true;
            return new XElement("parametros", new XElement("estado", "00"), new XElement("localizador", "C" + (++lastLocator)),
                new XElement("localizador_baja", "Su reserva ha sido anulada"));
        }

        private static List<string> Lins(XElement parent)
        {
            return parent.Descendants("lin").Select(l => l.Value).ToList();
        }

        private XElement HotelByCode(string code)
        {
            return inventory.Elements("hotel").Single(h => (string)h.Attribute("cod") == code);
        }

        private XElement HotelOf(string lin)
        {
            return HotelByCode(lin.Split('#')[0]);
        }

        // A lin is hotel#1#room#board#arrival#departure#paxes: its price is the board's nightly price for the nights.
        private decimal Price(string lin)
        {
            string[] f = lin.Split('#');
            XElement room = HotelOf(lin).Elements("room").Single(r => (string)r.Attribute("cod") == f[2]);
            decimal nightly = (decimal)room.Elements("price").Single(pr => (string)pr.Attribute("board") == f[3]).Attribute("amount");
            int nights = (DateTime.ParseExact(f[5], "yyyyMMdd", CultureInfo.InvariantCulture) - DateTime.ParseExact(f[4], "yyyyMMdd", CultureInfo.InvariantCulture)).Days;
            return nightly * nights;
        }
    }
}
