/*
 * Declares what a hotel supplier must implement and the request and response objects that pass
 * through it, all plain read-write properties that XmlSerializer maps by name. A search request
 * carries the city, dates and rooms with their guests, plus the agent's supplier logins; the other
 * jobs carry a trace id, the logins and the hotel, booking or cancellation they act on. Search
 * fills a response made by the caller, while the other four jobs return their answer as a string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    public interface IHotel
    {
        /// <summary>
        /// The caller creates the response and the implementation adds to it, so its lists must
        /// already exist before the call.
        /// </summary>
        void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response);
        /// <summary>
        /// Prices a single hotel out of the results of an earlier search, chosen by its id.
        /// </summary>
        string Price(HotelSearchRQ pSearchRequest, string HotelId);
        string CheckRates(CheckRatesRQ CheckRatesRequest);
        string Book(HotelBookRQ BookRequest);
        string CancelBookingRQRS(HotelCancelRQRS CancelRequest);
    }

    public enum HotelSource
    {
        Restel
    }

    #region requests
    /// <summary>
    /// Credentials.getCredentials picks one of these by SupplierCode and hands back UserName,
    /// Password and Branch.
    /// </summary>
    public class AgentSupplierMapping
    {
        public string SupplierCode { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Branch { get; set; }
    }

    public class GeneralInfo
    {
        public string RequestedCurrency { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        /// <summary>
        /// A decimal factor tied to its source currency. Every request type that carries
        /// conversions holds them as a list, so more than one source currency can be given.
        /// </summary>
        public decimal CurrentConversionFactor { get; set; }
    }

    public class StayDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class HotelCity
    {
        public string RestelCode { get; set; }
        public string GTCityId { get; set; }
        public string CountryCode { get; set; }
        public string CityName { get; set; }
    }

    /// <summary>
    /// Count and Age are kept as text, so an empty or non-numeric value survives deserialization
    /// and has to be checked where it is used.
    /// </summary>
    public class GuestCountType
    {
        public string PaxCode { get; set; }
        public string Count { get; set; }
        public string Age { get; set; }
    }

    public class RoomStayCandidatesType
    {
        /// <summary>
        /// With XmlSerializer's defaults an array property becomes a wrapper element named after
        /// the property, holding one child per item named after the item type, as in
        /// &lt;GuestCounts&gt;&lt;GuestCountType&gt;…&lt;/GuestCountType&gt;&lt;/GuestCounts&gt;.
        /// </summary>
        public GuestCountType[] GuestCounts { get; set; }
    }

    public class Request
    {
        public HotelCity HotelCity { get; set; }
        public StayDateRange StayDateRange { get; set; }
        /// <summary>
        /// One entry per requested room, each listing the guest types and counts for that room.
        /// </summary>
        public RoomStayCandidatesType[] Rooms { get; set; }
        public string MealType { get; set; }
        public string HotelRef { get; set; }
    }

    /// <summary>
    /// With no XmlRoot attribute, the request file's root element must be &lt;HotelSearchRQ&gt;,
    /// and child elements must match the property names exactly, including case.
    /// </summary>
    public class HotelSearchRQ
    {
        public string TraceId { get; set; }
        public string EchoToken { get; set; }
        /// <summary>
        /// The list property and its item type share a name, so the XML reads
        /// &lt;AgentSupplierMapping&gt;&lt;AgentSupplierMapping&gt;…&lt;/AgentSupplierMapping&gt;&lt;/AgentSupplierMapping&gt;.
        /// </summary>
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        /// <summary>
        /// Never read from or written to XML, so after deserialization it is always null and can
        /// only be set in code.
        /// </summary>
        [XmlIgnore]
        public DataSet dsHotelData { get; set; }
        public Request Request { get; set; }
    }

    public class Accommodation
    {
        public string HotelId { get; set; }
        public string RoomTypeCode { get; set; }
    }

    public class Agent
    {
        /// <summary>
        /// An int, so an empty or non-numeric element makes the whole request fail to deserialize.
        /// </summary>
        public int PrePaymentDeadline { get; set; }
        public string UserName { get; set; }
    }

    public class CheckRatesRQ
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Accommodation Accommodation { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
        public StayDateRange StayDateRange { get; set; }
    }

    public class Guest
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Age { get; set; }
    }

    public class BookRoom
    {
        public Guest[] Adults { get; set; }
        public Guest[] Childs { get; set; }
        /// <summary>
        /// Kept apart from the Childs array, so the two can disagree and nothing here ties them
        /// together.
        /// </summary>
        public int TotalChild { get; set; }
    }

    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Agent Agent { get; set; }
        public Accommodation Accommodation { get; set; }
        public BookRoom[] Rooms { get; set; }
    }

    /// <summary>
    /// Along with the supplier reference, the same type holds CancelId and CancelStatus fields, and
    /// CancelBookingRQRS returns its answer as a string.
    /// </summary>
    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string SupplierRef { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
    #endregion

    #region responses
    public class AddressType
    {
        public string[] AddressLines { get; set; }
        public string CityName { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
    }

    public class BasicPropertyInfoType
    {
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public AddressType Address { get; set; }
        public string HotelPictures { get; set; }
        public string StarRating { get; set; }
        public string Meals { get; set; }
        public string BedType { get; set; }
    }

    public class HotelStay
    {
        /// <summary>
        /// A numeric supplier id kept with each stay, so stays from different sources can share one
        /// response.
        /// </summary>
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        /// <summary>
        /// A decimal, so amounts keep exact cents instead of binary floating-point rounding.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }

    public class Filter
    {
        public string Meals { get; set; }
        public string HotelRating { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public Filter Filter { get; set; }
    }

    public class Image
    {
        public string Url { get; set; }
    }

    public class HotelFacilities
    {
        public string Type { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// No members, so it serializes as an empty element.
    /// </summary>
    public class BasicAmenity
    {
    }

    /// <summary>
    /// XmlSerializer writes an enum by member name, for example
    /// &lt;BasisType&gt;NightsCharge&lt;/BasisType&gt;, and rejects any other name when reading.
    /// </summary>
    public enum AmountPercentTypeBasisType
    {
        ShowPercentByDefault,
        NightsCharge,
        ShowAmountByDefault
    }

    /// <summary>
    /// The basis, percent, night count and amount are all stored side by side, whatever the basis.
    /// </summary>
    public class AmountPercentType
    {
        public AmountPercentTypeBasisType BasisType { get; set; }
        public decimal Percent { get; set; }
        public int NmbrOfNights { get; set; }
        public decimal Amount { get; set; }
    }

    public class CancelPenaltyType
    {
        /// <summary>
        /// Nullable, so a penalty can have no start or no end date.
        /// </summary>
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public AmountPercentType AmountPercent { get; set; }
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class RoomsType
    {
        public string Status { get; set; }
        /// <summary>
        /// Plain bools that default to false when the element is absent.
        /// </summary>
        public bool CheckCNX { get; set; }
        public bool CheckRatesMandatory { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public string RoomTypeCode { get; set; }
        public decimal TotalPrice { get; set; }
        public string FilterMealType { get; set; }
        public BasicAmenity RoomAmenities { get; set; }
        public string OtherFacilities { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        /// <summary>
        /// Serialized in xs:dateTime form, as are the other DateTime properties.
        /// </summary>
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string HotelDescription { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Address { get; set; }
        public string PhoneNo { get; set; }
        public string Email { get; set; }
        public string StarRating { get; set; }
        public string CheckInTime { get; set; }
        public string CheckOutTime { get; set; }
        public string GTCityId { get; set; }
        public string CountryCode { get; set; }
        public string CityName { get; set; }
        public Image[] Images { get; set; }
        public List<HotelFacilities> Facilities { get; set; }
        /// <summary>
        /// Each entry is one bookable room and board with its total price and cancellation policy.
        /// </summary>
        public RoomsType[] RoomTypes { get; set; }
    }

    public class CheckRatesRS
    {
        public string TraceId { get; set; }
        public string Status { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        public string SupplierRef { get; set; }
        public AddressType HotelAddress { get; set; }
        public string PhoneNo { get; set; }
        public string Timings { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }
    #endregion
}
