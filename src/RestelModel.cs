/*
 * The supplier's XML answers, shaped as classes that XmlSerializer fills by element and attribute
 * name. An availability answer nests hotels, then guest groups, then rooms, then boards, and each
 * board carries its prices and its lin values. Hotel details, cancellation rules, booking locators
 * and totals arrive instead under parametros. All values are kept as text except the
 * advance-notice days, so most format checks happen after reading.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace HotelSources
{
    // The supplier's answers as XmlSerializer reads them (see restel-wire.md in the shared folder).
    [XmlRoot("HotelResults")]
    public class HotelResults
    {
        /// <summary>
        /// XmlElement on a list maps each repeated respuesta child straight to an item, with no
        /// wrapper element; when none are present the list stays null.
        /// </summary>
        [XmlElement("respuesta")]
        public List<Respuesta> Respuesta { get; set; }
    }

    /// <summary>
    /// This XmlRoot lets a document whose root is a single respuesta deserialize straight to this
    /// class.
    /// </summary>
    [XmlRoot("respuesta")]
    public class Respuesta
    {
        /// <summary>
        /// An answer may carry param, parametros, both or neither; whichever is missing stays null.
        /// </summary>
        [XmlElement("param")]
        public Param Param { get; set; }
        [XmlElement("parametros")]
        public Parametros Parametros { get; set; }
    }

    public class Param
    {
        [XmlElement("hotls")]
        public Hotls Hotls { get; set; }
    }

    public class Hotls
    {
        /// <summary>
        /// Each hot element is one hotel, and its code, name, address, category and position are
        /// read as raw text.
        /// </summary>
        [XmlElement("hot")]
        public List<Hot> Hot { get; set; }
    }

    public class Hot
    {
        [XmlElement("cod")]
        public string Cod { get; set; }
        [XmlElement("nom")]
        public string Nom { get; set; }
        [XmlElement("dir")]
        public string Dir { get; set; }
        [XmlElement("pob")]
        public string Pob { get; set; }
        [XmlElement("cat")]
        public string Cat { get; set; }
        [XmlElement("foto")]
        public string Foto { get; set; }
        [XmlElement("lat")]
        public string Lat { get; set; }
        [XmlElement("lon")]
        public string Lon { get; set; }
        [XmlElement("desc")]
        public string Desc { get; set; }
        [XmlElement("res")]
        public Res Res { get; set; }
    }

    public class Res
    {
        [XmlElement("pax")]
        public List<Pax> Pax { get; set; }
    }

    public class Pax
    {
        /// <summary>
        /// The group's cod attribute is kept so its rooms can be matched back to the requested
        /// guest group.
        /// </summary>
        [XmlAttribute("cod")]
        public string Cod { get; set; }
        [XmlElement("hab")]
        public List<Hab> Hab { get; set; }
    }

    public class Hab
    {
        [XmlAttribute("cod")]
        public string Cod { get; set; }
        [XmlAttribute("desc")]
        public string Desc { get; set; }
        [XmlElement("reg")]
        public List<Reg> Reg { get; set; }
    }

    public class Reg
    {
        [XmlAttribute("cod")]
        public string Cod { get; set; }
        /// <summary>
        /// The price attributes are kept as strings, so no number format is enforced while reading.
        /// </summary>
        [XmlAttribute("prr")]
        public string Prr { get; set; }
        [XmlAttribute("pvp")]
        public string Pvp { get; set; }
        [XmlAttribute("div")]
        public string Div { get; set; }
        [XmlAttribute("esr")]
        public string Esr { get; set; }
        [XmlAttribute("nr")]
        public string Nr { get; set; }
        /// <summary>
        /// Each lin element adds one string to the list, in document order.
        /// </summary>
        [XmlElement("lin")]
        public List<string> Lin { get; set; }
        // working fields: the room's name and its "adults-children" code
        [XmlIgnore]
        public string RoomName { get; set; }
        /// <summary>
        /// XmlIgnore keeps both working fields out of reading and writing; they start null after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public string AdultChldCode { get; set; }
    }

    public class Parametros
    {
        [XmlElement("hotel")]
        public Hotel Hotel { get; set; }
        [XmlElement("politicaCanc")]
        public List<PoliticaCanc> PoliticaCanc { get; set; }
        [XmlElement("n_localizador")]
        public string NLocalizador { get; set; }
        [XmlElement("importe_total_reserva")]
        public string ImporteTotalReserva { get; set; }
        /// <summary>
        /// Kept as a raw XmlElement, so whatever markup the observations hold is available
        /// unparsed.
        /// </summary>
        [XmlElement("observaciones")]
        public XmlElement Observaciones { get; set; }
    }

    public class Hotel
    {
        [XmlElement("direccion")]
        public string Direccion { get; set; }
        [XmlElement("telefono")]
        public string Telefono { get; set; }
        [XmlElement("mail")]
        public string Mail { get; set; }
        [XmlElement("categoria")]
        public string Categoria { get; set; }
        [XmlElement("checkin")]
        public string Checkin { get; set; }
        [XmlElement("checkout")]
        public string Checkout { get; set; }
        /// <summary>
        /// Every nested list in the hotel details repeats its child elements straight under its own
        /// parent, as with fotos/foto.
        /// </summary>
        [XmlElement("fotos")]
        public Fotos Fotos { get; set; }
        [XmlElement("servicios")]
        public Servicios Servicios { get; set; }
        [XmlElement("servicios_habitacion")]
        public ServiciosHabitacion ServiciosHabitacion { get; set; }
    }

    public class Fotos
    {
        [XmlElement("foto")]
        public List<string> Foto { get; set; }
    }

    public class Servicios
    {
        [XmlElement("servicio")]
        public List<Servicio> Servicio { get; set; }
    }

    public class Servicio
    {
        [XmlElement("desc_serv")]
        public string DescServ { get; set; }
    }

    public class ServiciosHabitacion
    {
        [XmlElement("servicio_habitacion")]
        public List<ServicioHabitacion> ServicioHabitacion { get; set; }
    }

    public class ServicioHabitacion
    {
        [XmlElement("descripciones")]
        public string Descripciones { get; set; }
    }

    public class PoliticaCanc
    {
        /// <summary>
        /// The date is kept as a string attribute, so no date format is enforced while reading.
        /// </summary>
        [XmlAttribute("fecha")]
        public string Fecha { get; set; }
        /// <summary>
        /// The only typed value here: empty or non-integer text fails the whole deserialization,
        /// which SerializeDeserialize.DeserializeData turns into a null result.
        /// </summary>
        [XmlElement("dias_antelacion")]
        public int DiasAntelacion { get; set; }
        /// <summary>
        /// The nights charged and the percentage are kept as text, so a policy may hold either one,
        /// or both.
        /// </summary>
        [XmlElement("noches_gasto")]
        public string NochesGasto { get; set; }
        [XmlElement("estCom_gasto")]
        public string EstComGasto { get; set; }
    }
}
