/*
 * Connects the booking engine to the Restel XML service for search, room listing, rate checks,
 * booking and cancellation. Each step builds the supplier's request XML, posts it through
 * GetSupplierRS with credentials loaded by getCredentials, and maps the reply into the engine's
 * models. Fields such as _searchRequest, traceid and ConversionRate are set at the start of a
 * public call, and the private builders and parsers read them afterwards. Steps pass data to one
 * another through Audit storage keyed by traceid: the saved search reply, the saved room list and
 * the saved check-rates reply. The expected order is Search, Price, CheckRates, Book, then
 * CancelBookingRQRS.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data.SqlClient;
using System.Web;
using System.Configuration;
using System.Net;
using System.IO;
using System.Globalization;
using System.Security;
using HotelBookingEngine;
using Core;
using System.Threading.Tasks;

namespace HotelSources
{
    /// <summary>
    /// Implements IHotel for one supplier. Every public method overwrites the instance fields, so
    /// an instance holds the state of the last call made on it. Parsers such as GetSearchRS and
    /// GetRoomRS depend on that state, so they are meaningful only after Search or Price has set
    /// _searchRequest.
    /// </summary>
    public class Restel : IHotel
    {
        #region Variables
        /// <summary>
        /// getCredentials fills these fields by ref. _Branch is a '^'-separated string: part 0 goes
        /// into afiliacion and afiliacio, part 1 into secacc, and part 2 into usuario. Request
        /// building splits it by index, so all three parts must be present.
        /// </summary>
        public string _userName = string.Empty, _password = string.Empty, _Branch = string.Empty;
        /// <summary>
        /// Read once, when the type is first used. A configured RestelURL value takes precedence
        /// over the built-in fallback. The value must end where a query string can start, because
        /// GetSupplierRS appends the credential query directly to it.
        /// </summary>
        public static string HotelActionURL = ConfigurationManager.AppSettings["RestelURL"] ?? "http://xml.hotelresb2b.com/xml/listen_xml.jsp?";
        /// <summary>
        /// Set only by Search and Price. GetSearchRQ, GetSearchRS, GetRoomRS and GetRoomCombination
        /// read it, so those helpers see whatever request was passed to the most recent Search or
        /// Price call.
        /// </summary>
        private HotelSearchRQ _searchRequest = null;
        /// <summary>
        /// Key for every Audit record and saved XML. Each public method assigns it from its own
        /// request, and later steps find earlier steps' saved files through this value.
        /// </summary>
        private string traceid = string.Empty;
        /// <summary>
        /// Multiplier from GBP prices to the requested currency. It stays 1 while every request
        /// asks for GBP. Otherwise GetSearchRS, GetRoomRS and GetCheckRatesRS replace it, and the
        /// new value stays on the instance for later calls.
        /// </summary>
        decimal ConversionRate = 1;
        /// <summary>
        /// Starts as a DataSet with no tables. GetSearchRS builds its HotelCode lookup from it only
        /// when at least one table is present.
        /// </summary>
        System.Data.DataSet TempHotelList = new System.Data.DataSet();
     
        #endregion

        #region search
        /// <summary>
        /// Adds this supplier's hotels to the caller's response. The method either queries the
        /// supplier, once per province code, or re-parses the reply already saved for this trace.
        /// Failures are written to Audit rather than thrown, so the caller always gets back the
        /// response object it passed in, possibly unchanged.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    _searchRequest = pSearchRequest;
                    traceid = _searchRequest.TraceId;
                    int SupplierCount = 0;
                    int ParseCount = 0;

                    // This is !(meal set OR saved reply exists) OR HotelRef given. The supplier is
                    // queried when there is no meal type and no saved reply, or when a HotelRef is
                    // present. For example, a repeat search with the same traceid and no HotelRef
                    // goes to Search_Filter, which re-parses the saved reply instead of calling
                    // the supplier again.
                    if (!(!string.IsNullOrEmpty(_searchRequest.Request.MealType) || Audit.IsExist("Restel/Search/RS_" + traceid)) || _searchRequest.Request.HotelRef != null)
                    {
                        string searchRQ = string.Empty;
                        string searchRS = string.Empty;
                        try
                        {
                            #region GenerateSearchRequest
                            // A comma in RestelCode means several province codes. Each code gets
                            // its own request, and the requests run concurrently.
                            if (pSearchRequest.Request.HotelCity.RestelCode.Contains(","))
                            {
                                string ResponseXml = string.Empty;
                                string RequestXml = string.Empty;
                                // Results from all provinces collect here first. This object is
                                // also the lock, so only one thread at a time appends to
                                // RequestXml and ResponseXml, updates SupplierCount and
                                // ParseCount, or parses into it. Filter is the caller's object, so
                                // meal and rating lists built during parsing land in the caller's
                                // filter directly.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                response_multi.Filter = response.Filter;
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.RestelCode.Split(','), (CityCode) =>
                                {
                                    // GetSearchRQ only reads _searchRequest. The concurrent calls
                                    // therefore share no mutable state while building their
                                    // requests.
                                    string searchRQ_Rest = GetSearchRQ(CityCode);
                                    string searchRS_Rest;

                                    if (GetSupplierRS(searchRQ_Rest, HotelActionURL, out searchRS_Rest))
                                    {
                                        lock (response_multi)
                                        {
                                            // Removes a UTF-8 XML declaration if one is present.
                                            // This lets the concatenated requests sit inside the
                                            // single HotelRequests root saved below.
                                            RequestXml += searchRQ_Rest.Replace("<?xml version='1.0' encoding='utf-8'?>","");
                                            ResponseXml += searchRS_Rest;
                                            // Each province reply is parsed as soon as it arrives.
                                            // The combined XML, and the order of stays, therefore
                                            // follow completion order rather than the order of the
                                            // codes.
                                            GetSearchRS(searchRS_Rest, ref response_multi, ref SupplierCount, ref ParseCount);
                                        }
                                    }
                                    else
                                    {
                                        // Failed provinces are saved under keys that include the
                                        // city code. This keeps them away from the plain RS_ key,
                                        // which Search_Filter and Price read as the search reply.
                                        Audit.SaveXml("Restel/Search/RQ_" + CityCode + traceid, searchRQ_Rest);
                                        Audit.SaveXml("Restel/Search/RS_" + CityCode + traceid, searchRS_Rest);
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Restel", false, searchRQ_Rest, searchRS_Rest);
                                    }

                                });

                                // The combined request and reply are saved only when at least one
                                // stay was parsed. If every province fails or yields nothing, no
                                // RS_ entry is written for this trace.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    Audit.SaveXml("Restel/Search/RQ_" + traceid, "<HotelRequests>" + RequestXml+"</HotelRequests>");
                                    Audit.SaveXml("Restel/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>");
                                    // Appends to the stays the caller's response already holds, so
                                    // response.HotelStays must be non-null on entry.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Restel", true, "<HotelRequests>" + RequestXml + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }



                            }
                            else
                            {
                                // For a single province the request is only built and saved here.
                                // It is sent below, outside this try, so this catch covers request
                                // building alone.
                                searchRQ = GetSearchRQ();
                                Audit.SaveXml("Restel/Search/RQ_" + traceid, searchRQ);
                            }

                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request:-" + ex.Message, ex.ToString(), "Restel", false);
                        }
                        #endregion

                        // The comma check is repeated so that the multi-province case, fully
                        // handled above, skips both this send and the failure log in the else
                        // branch.
                        if (!pSearchRequest.Request.HotelCity.RestelCode.Contains(",") && GetSupplierRS(searchRQ, HotelActionURL, out searchRS))
                        {
                            try
                            {
                                // These certification files have fixed names. Each single-province
                                // search overwrites the previous ones.
                                Audit.SaveXml("Restel/Certification/Scenario4/Request110.xml", searchRQ);
                                Audit.SaveXml("Restel/Certification/Scenario4/Response110.xml", searchRS);
                                #region ProcessResult
                                // Saved wrapped in a HotelResults root, the same shape as the
                                // multi-province save. Search_Filter and Price can then read
                                // either case alike.
                                Audit.SaveXml("Restel/Search/RS_" + traceid, "<HotelResults>"+searchRS+"</HotelResults>");
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "Restel", true, searchRQ, searchRS, SupplierCount, ParseCount);
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.Search.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "Restel", false, searchRQ);
                            }
                        }
                        else
                        {
                            if (!pSearchRequest.Request.HotelCity.RestelCode.Contains(","))
                            {
                                Audit.SaveXml("Restel/Search/RS_" + traceid, searchRS);
                                Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "Restel", false, searchRQ, searchRS);
                            }
                        }
                    }
                    else { Search_Filter(ref response); }




                }
                else
                    Audit.Add(traceid, EventType.Search.ToString(), "Credentials Not Found", string.Empty, "Restel", false);
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }
        }
        /// <summary>
        /// Re-parses the reply saved for the current traceid, without contacting the supplier, so
        /// the current request's meal filter is applied to earlier results. It relies on Search
        /// having already set traceid and _searchRequest.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
               
                    string searchRS = string.Empty;
                    try
                    {
                        #region ProcessResult
                        int SupplierCount = 0;
                        int ParseCount = 0;
                        // A reply saved with its HotelResults wrapper passes through GetSearchRS's
                        // wrapping check unchanged. A reply saved raw after a failure is wrapped
                        // there instead.
                        searchRS = Audit.FetchHotelXml("Restel/Search/RS_" + traceid);
                        GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + ex.Message, ex.ToString(), "Restel", false, _searchRequest.Serialize(), "");
                    }
                
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }
        }
        /// <summary>
        /// Builds one availability request. An empty CityCode means the whole HotelCity.RestelCode
        /// is sent as the province. The multi-province path passes one code at a time.
        /// </summary>
        private string GetSearchRQ(string CityCode="")
        {
            Request request = _searchRequest.Request;
            StringBuilder sb = new StringBuilder();
            sb.Append("<peticion>");
            sb.Append("<tipo>110</tipo>");
            sb.Append("<nombre>Disponibilidad Prueba</nombre>");
            sb.Append("<agencia>Agencia Prueba</agencia>");
            sb.Append("<parametros>");
            sb.Append("<provincia>" + (string.IsNullOrEmpty(CityCode) ? request.HotelCity.RestelCode : CityCode) + "</provincia>");
            sb.Append("<poblacion></poblacion>");
            sb.Append("<pais>MV</pais>");
            sb.Append("<pais_cliente>ES</pais_cliente>");
            sb.Append("<categoria>0</categoria>");
            sb.Append("<radio>9</radio>");
            // Dates are written month first. The parameter order is fixed by the supplier's
            // request layout.
            sb.Append("<fechaentrada>" + request.StayDateRange.Start.ToString("MM/dd/yyyy") + "</fechaentrada>");//MM/DD/YYYY
            sb.Append("<fechasalida>" + request.StayDateRange.End.ToString("MM/dd/yyyy") + "</fechasalida>");//MM/DD/YYYY
            // Parts 0 and 2 of the '^'-separated branch value become the affiliation and user
            // fields.
            sb.Append("<afiliacion>" + _Branch.Split('^')[0] + "</afiliacion>");
            sb.Append("<usuario>" + _Branch.Split('^')[2] + "</usuario>");
			
            // Rooms
            int i = 1;
            // Rooms are numbered from 1 in the tag names. For example, room one with 2 adults
            // gives <paxes1>2-0</paxes1>. Room two with 2 adults and a child of 5 gives
            // <paxes2>2-1</paxes2><edades2>5</edades2>. Each room is expected to have a guest
            // count with PaxCode "10" for adults.
            foreach (RoomStayCandidatesType rm in request.Rooms)
            {
                GuestCountType adult = rm.GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault();

                GuestCountType child = rm.GuestCounts.Where(c => c.PaxCode == "8").FirstOrDefault();
                sb.Append("<numhab" + i.ToString() + ">1</numhab" + i.ToString() + ">");
                // The "adults-children" form written here is the same form as the Pax Cod values
                // that GetSearchRS and GetRoomCombination compare against in the reply.
                sb.Append("<paxes" + i.ToString() + ">" + adult.Count + "-" + (child != null ? child.Count : "0") + "</paxes" + i.ToString() + ">");
                if (child != null)
                    sb.Append("<edades" + i.ToString() + ">" + child.Age + "</edades" + i.ToString() + ">");

                i++;
            }

            sb.Append("<idioma>2</idioma>");
            sb.Append("<informacion_hotel>1</informacion_hotel>");
            sb.Append("<tarifas_reembolsables>1</tarifas_reembolsables>");
            sb.Append("<comprimido>2</comprimido>");
            sb.Append("<gastos>1</gastos>");
            sb.Append("</parametros>");
            sb.Append("</peticion>");

            return sb.ToString();
        }
        /// <summary>
        /// Turns the raw reply into HotelStay entries. It maps supplier hotel codes to static-data
        /// rows, merges that data into each stay, and filters rates by meal. It then picks the
        /// first room combination with one shared room name, prices it, and adds the stay only when
        /// the price is above zero. SupplierCount and ParseCount are accumulated by ref so the
        /// multi-province path can total them across replies.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                #region StaticData

                // Static hotel data is loaded once per request object and kept on it. Later calls,
                // including the other provinces of a parallel search, reuse the cached set.
                if (_searchRequest.dsHotelData==null)
                {
                    HotelStaticData objStaticData = new HotelStaticData() { GTCityId = _searchRequest.Request.HotelCity.GTCityId };
                    _searchRequest.dsHotelData = objStaticData.GetHotelDetailCityWise();
                }
                // Build a HotelCode -> DataRow dictionary
                var codeToRowMap = new Dictionary<string, DataRow>();

                var rows = _searchRequest.dsHotelData.Tables[0];
                const string supplierColumn = "Restel";

                foreach (DataRow row in rows.Rows)
                {
                    // The Restel column may list several supplier codes. For example, "123, 456"
                    // maps both "123" and "456" to the same row after trimming.
                    var colValue = row[supplierColumn]?.ToString();
                    if (string.IsNullOrWhiteSpace(colValue))
                        continue;

                    // Split the comma-separated codes, trim them, and map each to this row
                    var codes = colValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                         .Select(k => k.Trim());

                    foreach (var code in codes)
                    {
                        // The first row found for a code is kept
                        if (!codeToRowMap.ContainsKey(code))
                        {
                            codeToRowMap[code] = row;
                        }
                    }
                }

                Dictionary<string, DataRow> hotelCodeToDetails = null;
                if (TempHotelList?.Tables.Count > 0)
                {
                    // Groups the rows by HotelCode and keeps the first row of each group. Only
                    // rows whose HotelCode is unique in the table survive unchanged.
                    hotelCodeToDetails = TempHotelList.Tables[0].AsEnumerable()
                            .GroupBy(r => r.Field<string>("HotelCode"))
                            .ToDictionary(g => g.Key, g => g.First());
                }
                #endregion

                #region FilterBy
                //---- FilterBy --------
                 HashSet<string> UniqueMeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(response.Filter.Meals))
                {
                    foreach (string s in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        UniqueMeals.Add(s.Trim());
                }

                HashSet<string> FilterMeals = null;
                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                {
                    FilterMeals = new HashSet<string>(_searchRequest.Request.MealType.ToUpper().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                }
                //---- End FilterBy --------

                if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP")
                    ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                // Bare replies get the same HotelResults root used by the saved files, with blank
                // double newlines removed, so one deserializer type handles both forms.
                if (!searchRS.StartsWith("<HotelResults>"))
                    searchRS = "<HotelResults>" + searchRS.Replace("\n\n", "") + "</HotelResults>";

                var ser = new SerializeDeserialize<HotelResults>();
                // Drops a plain XML declaration that would otherwise sit inside the wrapper.
                // GetSupplierRS has already stripped the ISO-8859-1 declaration and the DOCTYPE.
                HotelResults hotelResults = ser.DeserializeData(searchRS.Replace("<?xml version=\"1.0\"?>", ""));

                if (hotelResults != null)
                {
                    List<string> UnMappedHotelCodes = new List<string>();
                    // A combined multi-province reply holds one Respuesta per province, and each
                    // is walked in turn.
                    foreach (Respuesta resp in hotelResults.Respuesta)
                    {
                        foreach (Hot hw in resp.Param?.Hotls?.Hot)
                        {
                            
                            // Counts every hotel the supplier returned, including ones skipped
                            // later. ParseCount rises only when a stay is actually added.
                            SupplierCount++;
                            // Prepare the HotelStay object
                            var stay = new HotelStay
                            {
                                SourceId = (int)HotelSource.Restel,
                                BasicPropertyInfo = new BasicPropertyInfoType
                                {
                                    HotelCode = hw.Cod
                                }
                            };

                            // Merge common info from codeToRowMap
                            HotelProperty.GetCommonHotelInfo_V1(
                                codeToRowMap, ref response, ref stay, supplierColumn);
                            // After the static-data merge, a HotelCode whose part before the first
                            // '|' is empty has no mapped hotel. Such hotels are counted in
                            // SupplierCount but never added.
                            if(string.IsNullOrEmpty(stay.BasicPropertyInfo.HotelCode.Split('|')[0]))
                            {
                                continue;
                            }

                            if (hw.Nom != null && string.IsNullOrEmpty(stay.BasicPropertyInfo.HotelName))
                                stay.BasicPropertyInfo.HotelName = hw.Nom;

                            // Address
                            if ((hw.Pob != null && stay.BasicPropertyInfo.Address == null) || stay.BasicPropertyInfo.Address?.AddressLines == null)
                            {
                                stay.BasicPropertyInfo.Address = new AddressType
                                {
                                    AddressLines = new string[] { ((hw.Dir ?? string.Empty) + " " + (hw.Pob ?? string.Empty)).Trim() },
                                    CityName = hw.Pob ?? string.Empty
                                };
                            }

                            // Photos
                            if (string.IsNullOrEmpty(stay.BasicPropertyInfo.HotelPictures))
                                stay.BasicPropertyInfo.HotelPictures = hw.Foto;

                            // Star rating
                            if (hw.Cat != null)
                            {
                                if (String.IsNullOrEmpty(stay.BasicPropertyInfo.StarRating))
                                {
                                    // The rating from static data wins. The supplier category is
                                    // used only when none was merged. New ratings are appended to
                                    // the comma list in the response filter, and Contains is a
                                    // plain substring test on that list.
                                    stay.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(hw.Cat);
                                    if (response.Filter.HotelRating == null || !response.Filter.HotelRating.Contains(stay.BasicPropertyInfo.StarRating))
                                    {
                                            response.Filter.HotelRating = response.Filter.HotelRating+(!string.IsNullOrEmpty(response.Filter.HotelRating)?",":"")+stay.BasicPropertyInfo.StarRating;
                                    }
                                }
                               
                            }
                             #region roomprice

                            decimal TotalPrice = 0;
                            string MealPlanCodes = string.Empty;
                            string mealName = String.Empty;
                            DateTime[] StartDate = new DateTime[_searchRequest.Request.Rooms.Count()];
                            List<Reg> PriceList = new List<Reg>();
                            bool hasMealFilter = !string.IsNullOrEmpty(_searchRequest.Request.MealType);
                            // The requested meal text is uppercased with '&' turned into "AND" to
                            // match getMealType's wording. For example, "Bed & Breakfast" becomes
                            // "BED AND BREAKFAST", which contains the name returned for code BB.
                            string requestedMeals = hasMealFilter?_searchRequest.Request.MealType.ToUpper().Replace("&", "AND"):string.Empty;

                            // Flattens the pax, room and rate levels, keeping each rate's parent
                            // pax code and room description so they can be copied into Reg.
                            var allRegs = hw.Res.Pax
                                    .SelectMany(p => p.Hab, (p, hab) => new { p, hab })
                                    .SelectMany(x => x.hab.Reg, (x, reg) => new { x.p, x.hab, reg });

                            foreach (var reg in allRegs)
                            {
                                // Check if the reg meal type is within the allowed set (if hasMealFilter is true)
                                if (hasMealFilter)
                                {
                                    // A code that getMealType does not know maps to an empty
                                    // string. Every string contains the empty string, so such
                                    // rates pass the meal check below.
                                    string regMeal = getMealType(reg.reg.Cod.ToUpper());

                                    // Only keep if regMeal is in requestedMeals
                                    if (!requestedMeals.Contains(regMeal.ToUpper()))
                                    {
                                        continue; // skip this room if not in the requested list
                                    }

                                }

                                // Add to PriceList
                                PriceList.Add(new Reg
                                {
                                    RoomName = reg.hab.Desc,
                                    AdultChldCode = reg.p.Cod,
                                    Lin = reg.reg.Lin,
                                    Esr = reg.reg.Esr,
                                    Div = reg.reg.Div,
                                    Prr = reg.reg.Prr,
                                    Pvp = reg.reg.Pvp,
                                    Nr = reg.reg.Nr,
                                    Cod = reg.reg.Cod
                                });
                            }

                            var roomStayCandidates = _searchRequest.Request.Rooms;
                            // Sorting by Prr ascending puts each room's cheapest qualifying rate
                            // first in the lists built below.
                            PriceList = PriceList.OrderBy(o => Convert.ToDecimal(o.Prr)).ToList();

                            // Build a queue for each room's paxStrings
                            var customerRoomQueues = new List<List<Reg>>(roomStayCandidates.Length);
                            var customerRoomPaxStrings = new string[roomStayCandidates.Length];

                            // Reads each requested room's occupancy. The first guest count is
                            // adults, and the second, only when exactly two are present, is
                            // children. For example, counts [2],[1] give "2-1".
                            for (int i = 0; i < roomStayCandidates.Length; i++)
                            {
                                var paxList = roomStayCandidates[i].GuestCounts;
                                int adults = int.Parse(paxList[0].Count);
                                int childs = paxList.Length == 2 ? int.Parse(paxList[1].Count) : 0;
                                customerRoomPaxStrings[i] = $"{adults}-{childs}";
                            }
                            foreach (string cRoomPax in customerRoomPaxStrings)
                            {
                                List<Reg> availableregs = new List<Reg>();
                                var tmppax = cRoomPax.Split('-');
                                int cadults = int.Parse(tmppax[0]);
                                int cchilds = int.Parse(tmppax[1]);

                                // For each reg that can host at least cAdults adults & cChilds children
                                foreach (var reg in PriceList)
                                {
                                    // reg.AdultChldCode is like "2-0" or "1-1" etc.
                                    var regPax = reg.AdultChldCode.Split('-');
                                    int regAdults = int.Parse(regPax[0]);
                                    int regChilds = int.Parse(regPax[1]);

                                    // "regPax >= cRoomPax" in numeric sense
                                    // i.e., regAdults >= cAdults AND regChilds >= cChilds
                                    if (regAdults >= cadults && regChilds >= cchilds)
                                    {
                                        availableregs.Add(reg);
                                    }
                                }

                                customerRoomQueues.Add(availableregs);
                            }
                            // Build the Cartesian product (first occupant to last).
                            var cartesian = HotelStaticData.CartesianProduct(customerRoomQueues)
                                            .Take(1)
                                            .ToList();

                            // If the combo fails the same-type check, skip this hotel entirely:
                            if (!IsSameRoomCombination(cartesian.FirstOrDefault()))
                                continue;  // skip this hotel entirely

                            HashSet<string> uqBBs = null;
                            if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                            {
                                uqBBs = new HashSet<string>(_searchRequest.Request.MealType.ToUpper().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                            }
                            HashSet<string> basicPropMeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            if (!string.IsNullOrEmpty(response.Filter.Meals))
                            {
                                foreach (string s in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                    basicPropMeals.Add(s);
                            }
                            HashSet<string> propMeal = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            if (!string.IsNullOrEmpty(stay.BasicPropertyInfo.Meals))
                            {
                                foreach (string s in stay.BasicPropertyInfo.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                    propMeal.Add(s);
                            }
                            foreach (var rmSet in cartesian)
                            {
                                foreach (Reg reg in rmSet)
                                {
                                    #region RoomInfo
                                    // The supplier code is turned into a meal name and then mapped
                                    // to the engine's board-basis name. That mapped name is what
                                    // the uppercased MealType tokens in uqBBs are compared with,
                                    // ignoring case.
                                    mealName = MapHotelBoardBasis.GetMappedBoardBasis(getMealType(reg.Cod));

                                    // If a meal filter is present and this meal is not in that filter:
                                    if (uqBBs != null && !uqBBs.Contains(mealName))
                                    {
                                        // Skip this reg so we don't add a mismatched meal to the final stay
                                        continue;
                                    }
                                    // Only master board-basis names go into the response-wide meal
                                    // filter. Every mapped name goes into this stay's own meal
                                    // list.
                                    if (MapHotelBoardBasis.IsMasterBoardBasis(mealName))
                                        basicPropMeals.Add(mealName);
                                    propMeal.Add(mealName);

                                    // The number after '#' in the first Lin value divides the
                                    // rate, and the divisor is 1 when there is no '#'. The larger
                                    // of Pvp and Prr is used. For example, Pvp 300, Prr 280 and
                                    // Lin "A#3" give 100, which a ConversionRate of 1.2 turns into
                                    // 120.00.
                                    decimal lineDivisor = 1;
                                    string[] lines = reg.Lin[0].Split('#');
                                    if (lines.Length > 1) lineDivisor = Convert.ToDecimal(lines[1]);

                                    decimal pvp = (reg.Pvp != null) ? Convert.ToDecimal(reg.Pvp) : 0;
                                    decimal prr = (reg.Prr != null) ? Convert.ToDecimal(reg.Prr) : 0;
                                    decimal maxCostAndSelling = pvp > prr ? pvp : prr;
                                    decimal dayWiseRate = maxCostAndSelling / lineDivisor;
 
                                    TotalPrice += Math.Round(dayWiseRate * ConversionRate, 2);
                                    #endregion
                                }
                            }
                            // The response filter and the stay's meal list are rewritten in full
                            // after each hotel, so they accumulate across all hotels parsed into
                            // this response.
                            response.Filter.Meals = string.Join(",", basicPropMeals);
                            stay.BasicPropertyInfo.Meals = string.Join(",", propMeal);
                            MealPlanCodes = string.Join(",", propMeal);
                            // A zero total means every rate was skipped or priced at nothing, and
                            // the hotel is dropped. Otherwise the meal codes are appended to
                            // BedType unless that exact text is already there.
                            if (TotalPrice > 0)
                            {
                                if (stay.BasicPropertyInfo.BedType == null || !stay.BasicPropertyInfo.BedType.Contains(MealPlanCodes))
                                    stay.BasicPropertyInfo.BedType = stay.BasicPropertyInfo.BedType + (!string.IsNullOrEmpty(stay.BasicPropertyInfo.BedType) ? "," : "") + MealPlanCodes;

                                stay.TotalAmount = Math.Round(TotalPrice, 2);
                                ParseCount++;
                                response.HotelStays.Add(stay);
                            }
                            #endregion
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }
        }
        #endregion

        #region Price
        /// <summary>
        /// Returns the serialized room list for one hotel. HotelId is '|'-separated: part 1 is the
        /// supplier hotel code, and an optional part 2 is a meal filter. The saved search reply for
        /// this trace is reused, and the supplier is queried only when nothing was saved.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string roomRS = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string searchRQ = string.Empty;
                string priceRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;
                try
                {
                    #region GenerateSearchRequest
                    priceRS = Audit.FetchHotelXml("Restel/Search/RS_" + traceid);
                    if (priceRS == string.Empty)
                        searchRQ = GetSearchRQ();
                    #endregion
                }
                catch (Exception ex)
                {
                    Audit.Add(traceid, EventType.Room.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "Restel", false, searchRQ);
                }

                // With a saved reply, the || short-circuits and GetSupplierRS is not called.
                if (priceRS != string.Empty || GetSupplierRS(searchRQ, HotelActionURL, out priceRS))
                {
                    try
                    {
                        // searchRQ is set only when a fresh search was made. Only that reply is
                        // wrapped and saved, so later Price calls for the same trace reuse it.
                        if (!string.IsNullOrEmpty(searchRQ))
                        {
                            priceRS = "<HotelResults>" + priceRS + "</HotelResults>";
                            Audit.SaveXml("Restel/Search/RS_" + traceid, priceRS);
                        }
                        roomRS = GetRoomRS(priceRS, HotelId);
                        // This saved room list is what CheckRates, GetBookingRQ and GetBookingRS
                        // later search to find the RoomTypeCode the user chose.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Restel.ToString(), roomRS);
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, EventType.Room.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "Restel", false, searchRQ);
                    }
                }
                else
                    Audit.Add(traceid, EventType.Room.ToString(), "exception while supplier interation", string.Empty, "Restel", false, searchRQ, priceRS);
            }
            else
                Audit.Add(traceid, EventType.Room.ToString(), "Credentials Not Found", string.Empty, "Restel", false);
            return roomRS;
        }

        /// <summary>
        /// Finds the hotel in the search reply and fetches its details with a second supplier call.
        /// It then fills the room types through GetRoomCombination. An empty string comes back when
        /// the hotel code is not found or parsing throws.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string roomRS = string.Empty;
            try
            {
                if (_searchRequest.GeneralInfo.RequestedCurrency != "GBP")
                    ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;
                var ser = new SerializeDeserialize<HotelResults>();
                HotelResults r = ser.DeserializeData(pPriceRS.Replace("<?xml version=\"1.0\"?>", ""));
                // For example, hotelId "A|4567|BB" matches supplier code "4567" and passes "BB" on
                // as the meal filter. With only two parts the filter is empty.
                string[] hcodes = hotelId.Split('|');
                string roomcodes = string.Empty;
                if (hotelId.Split('|').Count() > 2)
                    roomcodes = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                var roomRs = new HotelRoomRS();
                roomRs.EchoToken = _searchRequest.EchoToken;
                roomRs.TransactionIdentifier = traceid;
                roomRs.TimeStamp = DateTime.Now;
                roomRs.SourceId = (int)HotelBookingEngine.HotelSource.Restel;
                #region Amenities

                BasicAmenity RoomAmenities = new BasicAmenity();
                string OtherFacilities = string.Empty;


                #endregion

                #region Get Hotels Data

                foreach (Respuesta resp in r.Respuesta)
                {

                    foreach (Hot hotel in resp.Param.Hotls.Hot)
                    {

                        // Every Respuesta is searched. If the same code appears more than once,
                        // each match rebuilds roomRS and the last one is returned.
                        if (hotel.Cod == hcodes[1])
                        {
                            #region Hotel Details
                            if (hotel.Cod != null) roomRs.HotelCode = "|" + hotel.Cod;
                            if (hotel.Nom != null && string.IsNullOrEmpty(roomRs.HotelName)) roomRs.HotelName = hotel.Nom;
                            if (hotel.Lat != null) roomRs.Latitude = hotel.Lat;
                            if (hotel.Lon != null) roomRs.Longitude = hotel.Lon;
                            if (hotel.Desc != null) roomRs.HotelDescription = hotel.Desc;
                            #region hotelInfo
                            // A per-hotel detail request supplies images, facilities, address,
                            // contacts, rating and check-in times. These fields are set only when
                            // that call succeeds.
                            StringBuilder sb1 = new StringBuilder();
                            string hotelInfoRS = string.Empty;
                            sb1.Append("<peticion>");
                            sb1.Append("<tipo>15</tipo>");
                            sb1.Append("<nombre>Servicio de información de hotel</nombre>");
                            sb1.Append("<agencia>Agencia prueba</agencia>");
                            sb1.Append("<parametros>");
                            sb1.Append("<codigo>" + hotel.Cod + "</codigo>");
                            sb1.Append("<idioma>2</idioma>");
                            sb1.Append("</parametros>");
                            sb1.Append("</peticion>");
                            if (GetSupplierRS(sb1.ToString(), HotelActionURL, out hotelInfoRS))
                            {
                                var ser1 = new SerializeDeserialize<Respuesta>();
                                Respuesta hotelInfo = ser1.DeserializeData(hotelInfoRS.Replace("<?xml version=\"1.0\"?>", ""));
                                var imageList = hotelInfo?.Parametros?.Hotel?.Fotos?.Foto;
                                if (imageList!=null && imageList.Count>0)
                                {
                                    // The image array is sized to the list and filled in order. An
                                    // empty array is set when the supplier lists no images.
                                    roomRs.Images = new Image[imageList.Count];
                                    int imgCount = 0;
                                     foreach (string _img in imageList)
                                    {
                                        roomRs.Images[imgCount] = new Image() { Url = _img };
                                        imgCount++;

                                    }

                                }
                                else
                                {
                                    roomRs.Images= new Image[0];
                                }
                                roomRs.Facilities = new List<HotelFacilities>();
                                foreach (Servicio service in hotelInfo.Parametros.Hotel.Servicios.Servicio)
                                {
                                    if(!string.IsNullOrEmpty(service.DescServ))
                                    roomRs.Facilities.Add(new HotelFacilities() { Type = service.DescServ, Description = service.DescServ, Value = "" });
                                }
                                foreach (ServicioHabitacion roomService in hotelInfo.Parametros.Hotel.ServiciosHabitacion.ServicioHabitacion)
                                {
                                    if (!string.IsNullOrEmpty(roomService.Descripciones))
                                        roomRs.Facilities.Add(new HotelFacilities() { Type = roomService.Descripciones, Description = roomService.Descripciones, Value = "" });
                                }
                                if (hotelInfo.Parametros.Hotel.Direccion != null) roomRs.Address = hotelInfo.Parametros.Hotel.Direccion;
                                if (!string.IsNullOrEmpty(hotelInfo.Parametros.Hotel.Telefono)) roomRs.PhoneNo = hotelInfo.Parametros.Hotel.Telefono;
                                if (!string.IsNullOrEmpty(hotelInfo.Parametros.Hotel.Mail)) roomRs.Email = hotelInfo.Parametros.Hotel.Mail;
                                if (!string.IsNullOrEmpty(hotelInfo.Parametros.Hotel.Categoria)) roomRs.StarRating = hotelInfo.Parametros.Hotel.Categoria;
                                if (!string.IsNullOrEmpty(hotelInfo.Parametros.Hotel.Checkin)) roomRs.CheckInTime = hotelInfo.Parametros.Hotel.Checkin;
                                if (!string.IsNullOrEmpty(hotelInfo.Parametros.Hotel.Checkout)) roomRs.CheckOutTime = hotelInfo.Parametros.Hotel.Checkout;
                                roomRs.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                                roomRs.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                                if (!string.IsNullOrEmpty(hotel.Pob)) roomRs.CityName = hotel.Pob;
                            }
                            if (hotel.Nom != null && string.IsNullOrEmpty(roomRs.HotelName)) roomRs.HotelName = hotel.Nom;
                            HotelProperty.GetCityInfo(ref roomRs, _searchRequest.Request.HotelCity);
                            #endregion
                            roomRs.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                            roomRs.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                            // The meal part of hotelId becomes GetRoomCombination's filter. Room
                            // type codes built there carry the lin values later sent in CheckRates
                            // and booking.
                            roomRs.RoomTypes = GetRoomCombination(hotel, hcodes[1], ref RoomAmenities, ref OtherFacilities, roomcodes, roomRs.SourceId).ToArray();
                            roomRS = roomRs.Serialize<HotelRoomRS>();
                            #endregion

                        }
                        

                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Room.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }
            return roomRS;
        }
        /// <summary>
        /// Builds the bookable room combinations for one hotel from the search reply. Rates are
        /// flattened and filtered by meal, then grouped by the exact occupancy of each requested
        /// room. They are combined for one to four rooms, capped, and turned into RoomsType entries
        /// with prices, meal names and encoded codes.
        /// </summary>
        private List<RoomsType> GetRoomCombination(Hot hotel, string hotelId,ref BasicAmenity RoomAmenities, ref string OtherAmenities,string meal,int SourceId)
        {
            List<RoomsType> roomTypes = new List<RoomsType>();
            #region BuildPriceCombination

            List<Reg> roomList = new List<Reg>();
            foreach (Pax p in hotel.Res.Pax)
            {
                foreach (Hab hab in p.Hab)
                {
                    foreach (Reg reg in hab.Reg)
                    {
                        Reg r = new Reg();
                        r.RoomName = hab.Desc;
                        r.AdultChldCode = p.Cod;
                        r.Lin = reg.Lin;
                        r.Esr = reg.Esr;
                        r.Div = reg.Div;
                        r.Prr = reg.Prr;
                        r.Pvp = reg.Pvp;
                        r.Nr = reg.Nr;
                        r.Cod = reg.Cod;
                        if (!string.IsNullOrEmpty(meal))
                        {
                            // This uses the same substring rule as in search. The filter text,
                            // uppercased with '&' as "AND", must contain the rate's meal name.
                            if(meal.ToUpper().Replace("&","AND").Contains(getMealType(reg.Cod.ToUpper()).ToUpper()))
                            roomList.Add(r);
                        }
                        else
                            roomList.Add(r);
                    }

                }
            }
            var roomStayCandidates = _searchRequest.Request.Rooms;
            roomList = roomList.OrderBy(o => Convert.ToDecimal(o.Prr)).ToList();
            List<List<Reg>> SeparateRoomList = new List<List<Reg>>();
            foreach (var RoomStay in roomStayCandidates)
            {
                // Unlike search, the occupancy must match exactly. A room for 2 adults and 1 child
                // takes only rates with pax code "2-1". Convert.ToInt32 normalises the child
                // count, so "01" is compared as "1".
                List<Reg> SpecificOccupancyRates = roomList.OrderBy(o => Convert.ToDecimal(o.Prr)).ToList().Where(y => y.AdultChldCode == RoomStay.GuestCounts[0].Count + "-" + Convert.ToInt32(RoomStay.GuestCounts.Length == 2 ? RoomStay.GuestCounts[1].Count : "0").ToString()).ToList();
                SeparateRoomList.Add(SpecificOccupancyRates);   
            }
            // With one room, each rate becomes its own one-item combination.
            if (roomStayCandidates.Length == 1)
            {
                var temp = SeparateRoomList[0].Select(dt1 => new { dt1 }).ToList();
                SeparateRoomList.Clear();
                foreach (var a in temp)
                {
                    roomList = new List<Reg>();
                    roomList.Add(a.dt1);
                    SeparateRoomList.Add(roomList);
                }
            }
            // With two rooms, every pair is formed. For example, 3 and 4 candidate rates give 12
            // combinations.
            if (roomStayCandidates.Length == 2)
            {
                var temp = SeparateRoomList[0].SelectMany(dt1 => SeparateRoomList[1], (dt1, dt2) => new { dt1, dt2 }).ToList();
                SeparateRoomList.Clear();
                foreach (var a in temp)
                {
                    roomList = new List<Reg>();
                    roomList.Add(a.dt1);
                    roomList.Add(a.dt2);
                    SeparateRoomList.Add(roomList);
                }
            }
            if (roomStayCandidates.Length == 3)
            {
                var temp = SeparateRoomList[0].SelectMany(dt1 => SeparateRoomList[1], (dt1, dt2) => new { dt1, dt2 }).SelectMany(a => SeparateRoomList[2], (a, dt3) => new { a.dt1, a.dt2, dt3 }).ToList();
                SeparateRoomList.Clear();
                foreach (var a in temp)
                {
                    roomList = new List<Reg>();
                    roomList.Add(a.dt1);
                    roomList.Add(a.dt2);
                    roomList.Add(a.dt3);
                    SeparateRoomList.Add(roomList);
                }
            }
            // With four rooms the full product is built in temp, but only the first 1200
            // combinations are copied. With five or more rooms none of these branches run, so each
            // per-room rate list passes on as one combination.
            if (roomStayCandidates.Length == 4)
            {
                var temp = SeparateRoomList[0].SelectMany(RM1 => SeparateRoomList[1], (RM1, RM2) => new { RM1, RM2 }).SelectMany(a => SeparateRoomList[2], (a, RM3) => new { a, RM3 }).SelectMany(a => SeparateRoomList[3], (a, RM4) => new { a.a.RM1, a.a.RM2, a.RM3, RM4 }).ToList();
                int i = 0;
                SeparateRoomList.Clear();
                foreach (var a in temp)
                {
                    if (i < 1200)
                    {
                        roomList = new List<Reg>();
                        roomList.Add(a.RM1);
                        roomList.Add(a.RM2);
                        roomList.Add(a.RM3);
                        roomList.Add(a.RM4);
                        SeparateRoomList.Add(roomList);
                        i++;
                    }
                }
            }
            // At most 200 combinations, in the order built, go on to pricing.
            SeparateRoomList = SeparateRoomList.Distinct().Take(200).ToList();
            foreach (var sepRM in SeparateRoomList)
            {
                if (!IsSameRoomCombination(sepRM))
                    continue;
                RoomsType roomtype = new RoomsType();
                roomtype.Status = "CheckRates";
                roomtype.CheckCNX = true;
                roomtype.CheckRatesMandatory = false;
                List<string> lineCodes = new List<string>();
                foreach (Reg reg in sepRM)
                {
                    decimal pr = 0;
                    // Room names are joined with '^', one per room. Meal names are joined with
                    // ','.
                    roomtype.RoomType = roomtype.RoomType + (string.IsNullOrEmpty(roomtype.RoomType) ? "" : "^") + reg.RoomName;
                    if (!string.IsNullOrEmpty(reg.Cod))
                    {
                        roomtype.BoardBasis = roomtype.BoardBasis + (string.IsNullOrEmpty(roomtype.BoardBasis) ? "" : ",") + getMealType(reg.Cod);
                    }


                    // The larger of Pvp and Prr is divided by the integer after the first '#' in
                    // Lin[0]. For example, Pvp 150, Prr 160 and Lin "X#2" add 80 before
                    // conversion. Each room's share is rounded to 2 places and then summed.
                    if (reg.Pvp != null && Convert.ToDecimal(reg.Pvp) > Convert.ToDecimal(reg.Prr))
                        pr += Convert.ToDecimal(reg.Pvp) / Convert.ToInt32(reg.Lin[0].Split('#')[1]);
                    else
                        pr += Convert.ToDecimal(reg.Prr) / Convert.ToInt32(reg.Lin[0].Split('#')[1]);
                    // Lin values are de-duplicated across the combination and joined with '^'.
                    // These are the exact lines later sent in the check-rates and booking
                    // requests.
                    foreach (string lin in reg.Lin)
                    {
                        var existing = lineCodes.Where(x => x == lin).ToList();
                        if (existing.Count == 0)
                        {
                            lineCodes.Add(lin);
                            roomtype.RoomTypeCode = roomtype.RoomTypeCode + (!string.IsNullOrEmpty(roomtype.RoomTypeCode) ? "^" : "") + lin;
                        }
                    }
                    roomtype.TotalPrice = roomtype.TotalPrice + Math.Round((pr) * ConversionRate, 2);

                }

                // The final code is "lins|SourceId|encoded info". GetCheckRatesRQ, GetBookingRQ
                // and CheckRates drop the last two '|' parts to recover the lins. The currency for
                // the encoded info comes from the Div of roomList[0].
                roomtype.RoomTypeCode = roomtype.RoomTypeCode + "|" + SourceId.ToString() + "|" + GetInfo(roomtype.TotalPrice.ToString(), roomList[0].Div);
                if (_searchRequest.Request.Rooms.Count() >= 1)
                {
                    var room = roomtype.RoomType.Split('^').ToList();
                    var meals = roomtype.BoardBasis.Split(',').ToList();
                    // FilterMealType is set only when every meal entry contains the first one. For
                    // example, "Bed and Breakfast,Bed and Breakfast" qualifies, and the mapped
                    // name of the first entry is used.
                    if (meals.All(x => x.Contains(roomtype.BoardBasis.Split(',')[0])))
                        roomtype.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(roomtype.BoardBasis.Split(',')[0].ToUpper());
                    roomtype.RoomType = HotelRoomsInfo.GetHotelRoomInfo(room);
                    roomtype.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(meals);
                }
                roomtype.RoomAmenities = RoomAmenities;
                roomtype.OtherFacilities = OtherAmenities;
                roomTypes.Add(roomtype);

            }
            #endregion

            return roomTypes;

        }
        /// <summary>
        /// A null or empty combination is rejected. Otherwise every room name must equal the first
        /// one under exact string equality, so a one-room combination always passes.
        /// </summary>
        private bool IsSameRoomCombination(List<Reg> rooms)
        {
            if (rooms == null || rooms.Count == 0)
                return false;
            var roomName = rooms[0].RoomName;
            return rooms.All(r => r.RoomName == roomName);
        }

        #endregion

        #region check rates
        /// <summary>
        /// Runs the pre-booking check. A remarks request is sent first, and its reply is saved only
        /// to the certification files. The check-rates request is then sent and its reply saved,
        /// and GetCheckRatesRS turns it into cancellation policies attached to the chosen room
        /// type.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {

            string PreBookingRS = string.Empty;
            string ReservationRS = string.Empty;
            traceid = CheckRatesRequest.TraceId;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {
                    string RoomReservationRQ = string.Empty;
                    try
                    {
                        #region RoomReservationRQ
                        StringBuilder sb = new StringBuilder();
                        string remarksRS = string.Empty;
                        sb.Append("<peticion>");
                        sb.Append("<nombre>Observaciones hoteles</nombre>");
                        sb.Append("<agencia>Agencia Prueba</agencia>");
                        sb.Append("<tipo>24</tipo>");
                        sb.Append("<parametros>");
                        string modifiedcode = string.Empty;
                        // Drops the last two '|' parts of the room type code. For example,
                        // "L1^L2|7|ENC" becomes "L1^L2", which the next loop sends as two lin
                        // elements.
                        for (int i = 0; i < CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length; i++)
                        {
                            if (i < CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                                modifiedcode = modifiedcode + (string.IsNullOrEmpty(modifiedcode) ? "" : "|") + CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[i];


                        }
                        for (int x = 0; x < modifiedcode.Split('^').Length; x++)
                            sb.Append("<lin>" + modifiedcode.Split('^')[x] + "</lin>");
                        
                        sb.Append("</parametros>");
                        sb.Append("</peticion>");
                        if (GetSupplierRS(sb.ToString(), HotelActionURL, out remarksRS))
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request24.xml",sb.ToString()); 
                            Audit.SaveXml("Restel/Certification/Scenario4/Response24.xml",remarksRS);
                        }
                        RoomReservationRQ = GetCheckRatesRQ(CheckRatesRequest);
                        Audit.SaveXml("Restel/Booking/CheckRates_RQ_" + traceid, RoomReservationRQ);
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(traceid, Core.EventType.PreBook.ToString(), "error while generating book request: Exception - " + ex.Message, ex.ToString(), "Restel", false);
                    }

                    #region booking
                    if (GetSupplierRS(RoomReservationRQ, HotelActionURL, out ReservationRS))
                    {
                        try
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request144.xml",RoomReservationRQ);
                            Audit.SaveXml("Restel/Certification/Scenario4/Response144.xml",ReservationRS);
                            Audit.SaveXml("Restel/Booking/CheckRates_RS_" + traceid, ReservationRS);
                            PreBookingRS = GetCheckRatesRS(ReservationRS, CheckRatesRequest);
                            Audit.Add(traceid, EventType.PreBook.ToString(), "successfully done supplier prebooking", string.Empty, "Restel", true, RoomReservationRQ, ReservationRS);
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.PreBook.ToString(), "exception while parsing prebooking response: Exception - " + ex.Message, ex.ToString(), "Restel", false, RoomReservationRQ);
                        }
                    }
                    else
                        Audit.Add(traceid, EventType.PreBook.ToString(), "exception while supplier booking interation", string.Empty, "Restel", false, RoomReservationRQ, ReservationRS);
                    #endregion
                }
                else
                    Audit.Add(traceid, EventType.PreBook.ToString(), "Credentials Not Found", string.Empty, "Restel", false);
            }
            catch (Exception ex)
            {
                // When an exception escapes, the method still tries to turn whatever reply it
                // holds into a response. The caller then gets a serialized result or an error
                // message rather than an empty string.
                PreBookingRS = GetCheckRatesRS(ReservationRS, CheckRatesRequest);
                Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }

            return PreBookingRS;
        }
        /// <summary>
        /// Builds the check-rates request from the lins in the chosen room type code. It removes
        /// the last two '|' parts the same way CheckRates does.
        /// </summary>
        private string GetCheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<peticion>");
            sb.Append("<tipo>144</tipo>");
            sb.Append("<nombre>Servicio de gastos de cancelación antes de confirmar</nombre>");
            sb.Append("<agencia>Agencia prueba</agencia>");
            sb.Append("<parametros>");
            sb.Append("<datos_reserva>");
            string modifiedCode = String.Empty;
            for (int i = 0; i < CheckRequest.Accommodation.RoomTypeCode.Split('|').Length; i++)
            {
                if (i < CheckRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                    modifiedCode = modifiedCode + (string.IsNullOrEmpty(modifiedCode) ? "" : "|") + CheckRequest.Accommodation.RoomTypeCode.Split('|')[i];
            }
            for (int j = 0; j < modifiedCode.Split('^').Length; j++)
                sb.Append("<lin>" + modifiedCode.Split('^')[j] + "</lin>");
            sb.Append("<idioma>2</idioma>");
            sb.Append("</datos_reserva>");
            sb.Append("</parametros>");
            sb.Append("</peticion>");
            return sb.ToString();
        }
        /// <summary>
        /// Builds cancellation penalties from the reply and attaches them to the matching room type
        /// in the saved room list. Every penalty is converted to a fixed amount equal to the room
        /// total, and only the earliest is kept. The updated room list is saved back so
        /// GetBookingRS can copy the policy.
        /// </summary>
        private string GetCheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string CancelPoliciesRS = string.Empty;
            try
            {
                if (CheckRatesRequest.GeneralInfo.RequestedCurrency != "GBP")
                    ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == "GBP").FirstOrDefault().CurrentConversionFactor;

                var ser = new SerializeDeserialize<Respuesta>();
                Respuesta r = ser.DeserializeData(PreBookingRS.Replace("<?xml version=\"1.0\"?>", ""));
                CheckRatesRS preBookingRS = new CheckRatesRS();
                preBookingRS.TraceId = traceid;
                preBookingRS.Status = "Fail";
                string total = string.Empty;
                #region CheckRates
                if (r != null)
                {
                    try
                    {
                        #region CancellationPolicy
                        var cancPol = new CancelPenaltiesType();
                        var CancelPoliciesList = new List<CancelPenaltyType>();
                        if (r != null && r.Parametros.PoliticaCanc.Count > 0)
                        {

                            int k = 0;
                            foreach (PoliticaCanc pc in r.Parametros.PoliticaCanc)
                            {
                                CancelPenaltyType cancelPenalty = new CancelPenaltyType();
                                cancelPenalty.AmountPercent = new AmountPercentType();
                                // A positive percentage sets a percent basis with commas read as
                                // decimal points. A positive night count is checked second and
                                // overwrites the basis, so nights win when both are set.
                                if (!string.IsNullOrEmpty(pc.EstComGasto)&&Convert.ToInt32(pc.EstComGasto)>0)
                                {
                                    cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.ShowPercentByDefault;
                                    cancelPenalty.AmountPercent.Percent =Convert.ToDecimal(pc.EstComGasto.Replace(",", "."));
                                }
                                if (!string.IsNullOrEmpty(pc.NochesGasto)&&Convert.ToInt32(pc.NochesGasto)>0)
                                {
                                    cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.NightsCharge;
                                    cancelPenalty.AmountPercent.NmbrOfNights = Convert.ToInt32(pc.NochesGasto.Replace(",", "."));
                                }
                                // Fecha is split on '/' and parsed as day-month-year with the
                                // invariant culture.
                                string[] from = pc.Fecha.Split('/');
                                string f1 = from[0] + "-" + from[1] + "-" + from[2];

                                cancelPenalty.End = DateTime.ParseExact(f1, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                                DateTime F = DateTime.ParseExact(f1, "dd-MM-yyyy", CultureInfo.InvariantCulture);

                                // Start is Fecha minus DiasAntelacion minus the agent's
                                // PrePaymentDeadline, and End is Fecha minus PrePaymentDeadline,
                                // both floored at today. For example, Fecha 10 days ahead, 3 days'
                                // notice and a 2-day deadline give a start 5 days ahead and an end
                                // 8 days ahead.
                                cancelPenalty.Start = F.AddDays(-(pc.DiasAntelacion));
                                cancelPenalty.Start = ((Convert.ToDateTime(cancelPenalty.Start).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline)) > DateTime.Now.Date) ? Convert.ToDateTime(cancelPenalty.Start).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date;
                                cancelPenalty.End = (string.IsNullOrEmpty(cancelPenalty.End.ToString()) ? (CheckRatesRequest.StayDateRange.Start.AddHours(-(24 * CheckRatesRequest.Agent.PrePaymentDeadline))) : ((Convert.ToDateTime(cancelPenalty.End).Date.AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline)) < DateTime.Now.Date ? DateTime.Now.Date : Convert.ToDateTime(cancelPenalty.End).Date.AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline)));
                                // The last policy in the list runs until the stay start date.
                                if (r.Parametros.PoliticaCanc.Count == k + 1)
                                {
                                    cancelPenalty.End = CheckRatesRequest.StayDateRange.Start;
                                }
                                k++;
                                CancelPoliciesList.Add(cancelPenalty);
                            }
                            cancPol.CancelPenalties = CancelPoliciesList.ToArray();
                        }
                        else
                        {
                            // With no policy in the reply, one 100% penalty is assumed, running
                            // from today to arrival.
                            CancelPenaltyType cancelPenalty = new CancelPenaltyType();
                            cancelPenalty.AmountPercent = new AmountPercentType();
                            cancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.ShowPercentByDefault;
                            cancelPenalty.AmountPercent.Percent =100;
                            cancelPenalty.End = CheckRatesRequest.StayDateRange.Start;
                            cancelPenalty.Start = DateTime.Now.Date;
                            CancelPoliciesList.Add(cancelPenalty);
                            cancPol.CancelPenalties = CancelPoliciesList.ToArray();
                        }
                        string AvailRooms = string.Empty;

                            try
                            {
                                var RoomResults = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Restel.ToString());
                                var roomRs = RoomResults.Deserialize<HotelRoomRS>();


                                for (int r1 = 0; r1 < roomRs.RoomTypes.Count(); r1++)
                                {
                                    if (CheckRatesRequest.Accommodation.RoomTypeCode == roomRs.RoomTypes[r1].RoomTypeCode)
                                    {
                                        roomRs.RoomTypes[r1].CancelPolicies = cancPol;
                                        // The room total is read back from the encoded last part
                                        // of the room type code. It is the first '|' field of the
                                        // decoded text, which GetInfo built from the price total.
                                        if (total != EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0])
                                        {
                                            if (string.IsNullOrEmpty(total))
                                                total = EncryptDecryptData.Decode(CheckRatesRequest.Accommodation.RoomTypeCode.Split('|')[CheckRatesRequest.Accommodation.RoomTypeCode.Split('|').Length - 1]).Split('|')[0];
                                        }
                                        break;
                                    }
                                }
                                // Every penalty with an amount record becomes a fixed charge equal
                                // to the room total, and its percentage is cleared.
                                cancPol.CancelPenalties.Where(x=>x.AmountPercent!=null).ToList().ForEach(x=> {
                                    x.AmountPercent.Amount= Convert.ToDecimal(total);
                                    x.AmountPercent.Percent = 0;
                                    x.AmountPercent.BasisType = AmountPercentTypeBasisType.ShowAmountByDefault;

                                });
                                // Only the penalty with the earliest start is kept.
                                cancPol.CancelPenalties = cancPol?.CancelPenalties?.OrderBy(x => x.Start)?.Take(1)?.ToArray();
                                
                                preBookingRS.CancelPolicies = cancPol;
                            // Writes the room list back under the same key with the new policy on
                            // the matched type, dropping the UTF-16 declaration that serialization
                            // adds.
                            Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Restel.ToString(), roomRs.Serialize<HotelRoomRS>().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""));
                            preBookingRS.Status = "Success";
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), "Restel", false);
                            }
                        
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        preBookingRS.Status = ex.Message;
                        Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), "Restel", false);
                    }
                }

                #endregion
                CancelPoliciesRS = preBookingRS.Serialize<CheckRatesRS>();
            }
            catch (Exception ex)
            {
                CancelPoliciesRS = ex.Message;
                Audit.Add(traceid, EventType.PreBook.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }

            return CancelPoliciesRS;
        }
        #endregion

        #region booking
        /// <summary>
        /// Places the booking. GetBookingRQ sends the reservation itself and returns a confirmation
        /// request, which is posted here only when IsBookingLive is "1". The parsed result and the
        /// raw XML are stored through Audit.InsertBookingDetail.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            string BookingRS = string.Empty;
            string BookingRQ = string.Empty;
            string ReservationRS = string.Empty;
            traceid = BookRequest.TraceId;
            bool status = false;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                #region GenerateBookingRQ
                string RoomReservationRQ = string.Empty;
                try
                {
                    RoomReservationRQ = GetBookingRQ(BookRequest);
                    Audit.SaveXml("Restel/Booking/RQ_" + traceid, RoomReservationRQ);
                }
                catch (Exception ex)
                {
                    Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), "Restel Book:- error while generating book request: Exception- " + ex.Message, "", "", false);
                }
                #endregion

                #region Book
                // The conditions short-circuit in order. The supplier is contacted only when a
                // confirmation request exists and live booking is enabled.
                if (RoomReservationRQ != string.Empty && ConfigurationManager.AppSettings["IsBookingLive"] == "1" && GetSupplierRS(RoomReservationRQ, HotelActionURL, out ReservationRS))
                {
                    try
                    {
                        Audit.SaveXml("Restel/Certification/Scenario4/Request3.xml",RoomReservationRQ);
                        Audit.SaveXml("Restel/Certification/Scenario4/Response3.xml",ReservationRS);
                        BookingRS = GetBookingRS(ReservationRS, BookRequest, ref status);
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "Restel", BookRequest.Agent.UserName, status.ToString(), RoomReservationRQ, ReservationRS, BookRequest.Serialize<HotelBookRQ>(), BookingRS, "Restel");

                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), "exception while parsing booking response: Exception - " + ex.Message, ex.ToString() + " | Request:-" + RoomReservationRQ, "Restel", false);
                    }
                }
                else
                {
                    Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), "exception while supplier booking interation", "Request:-"+RoomReservationRQ+" Response:-"+ReservationRS, "Restel", false);
                }
                #endregion
                // The reply is saved even when it is empty because no call was made.
                Audit.SaveXml("Restel/Booking/RS_" + traceid, ReservationRS);
                if (ConfigurationManager.AppSettings["IsSaveBookingLogs"] == "1")
                    Audit.CopyLogsByTraceId(traceid, BookRequest.FileBookingId, "Restel");
            }
            else
                Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), "Credentials Not Found", "", "Restel", false);
            return BookingRS;
        }

        /// <summary>
        /// Parses the confirmation reply twice, once as Respuesta for checks and once as
        /// XmlDocument for XPath reads. Status becomes "Success" only when every step inside the
        /// inner try completes.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookRQ BookingRQ, ref bool status)
        {
            string BookRS = string.Empty;
            try
            {
                var ser = new SerializeDeserialize<Respuesta>();
                Respuesta r = ser.DeserializeData(BookingRS.Replace("<?xml version=\"1.0\"?>", ""));
                XmlDocument xmlDoc = new XmlDocument();                
                if (!string.IsNullOrEmpty(BookingRS)) xmlDoc.LoadXml(BookingRS);
                HotelBookRS bookResponse = new HotelBookRS();
                XmlNode responseNode = xmlDoc.SelectSingleNode("respuesta");
                bookResponse.FileBookingId = BookingRQ.FileBookingId;
                bookResponse.Status = "Fail";
                if (r != null)
                {
                    try
                    {
                        // Long and short locators are joined with '^'. CancelBookingRQRS later
                        // splits this value on '^' and sends both parts.
                        bookResponse.SupplierRef = responseNode.SelectSingleNode("parametros/localizador").InnerText + "^" + responseNode.SelectSingleNode("parametros/localizador_corto").InnerText;
                        #region CancelPolicies
                        StringBuilder sb = new StringBuilder();
                        string cancelRqRs = string.Empty;
                        sb.Append("<peticion>");
                        sb.Append("<tipo>142</tipo>");
                        sb.Append("<nombre>Servicio de gastos de cancelación de reserva confirmada</nombre>");
                        sb.Append("<parametros>");
                        sb.Append("<usuario>"+_Branch.Split('^')[2]+"</usuario>");
                        sb.Append("<localizador>" + responseNode.SelectSingleNode("parametros/localizador").InnerText + "</localizador>");
                        sb.Append("<idioma>2</idioma>");
                        sb.Append("</parametros>");
                        sb.Append("</peticion>");
                        // The reply to this cancellation-charges request is saved only to the
                        // certification files and is not mapped into the booking response.
                        if (GetSupplierRS(sb.ToString(), HotelActionURL, out cancelRqRs))
                        {

                        Audit.SaveXml("Restel/Certification/Scenario4/Request142.xml",sb.ToString());
                        Audit.SaveXml("Restel/Certification/Scenario4/Response142.xml",cancelRqRs);
                        }
                        // The hotel's address and contact details are read from
                        // observaciones/collects/collect when that path exists.
                        responseNode = xmlDoc.SelectSingleNode("respuesta/parametros/observaciones");
                        if (r.Parametros.Observaciones != null && responseNode != null)
                        {
                            if (responseNode.SelectSingleNode("collects") != null)
                            {
                                responseNode = responseNode.SelectSingleNode("collects/collect");
                                if (responseNode != null)
                                {
                                    bookResponse.HotelAddress = new AddressType();
                                    if (responseNode.SelectSingleNode("address") != null)
                                    {
                                        bookResponse.HotelAddress.AddressLines = new string[1];
                                        bookResponse.HotelAddress.AddressLines[0] = responseNode.SelectSingleNode("address").InnerText;
                                    }
                                    if (responseNode.SelectSingleNode("zip_code") != null) bookResponse.HotelAddress.PostalCode = responseNode.SelectSingleNode("zip_code").InnerText;
                                    if (responseNode.SelectSingleNode("city") != null) bookResponse.HotelAddress.CityName = responseNode.SelectSingleNode("city").InnerText;
                                    if (responseNode.SelectSingleNode("province") != null) bookResponse.HotelAddress.Province = responseNode.SelectSingleNode("province").InnerText;
                                    if (responseNode.SelectSingleNode("country") != null) bookResponse.HotelAddress.Country = responseNode.SelectSingleNode("country").InnerText;
                                    if (responseNode.SelectSingleNode("phone") != null) bookResponse.PhoneNo = responseNode.SelectSingleNode("phone").InnerText;
                                    if (responseNode.SelectSingleNode("hours") != null) bookResponse.Timings = responseNode.SelectSingleNode("hours").InnerText;
                                }
                            }
                        }
                        var RoomResults = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Restel.ToString());
                        var roomRs = RoomResults.Deserialize<HotelRoomRS>();

                        
                        // Copies the cancellation policy that GetCheckRatesRS attached to the
                        // booked room type in the saved room list.
                        for (int r1= 0;r1<roomRs.RoomTypes.Count();r1++)
                        { 
                            if (BookingRQ.Accommodation.RoomTypeCode == roomRs.RoomTypes[r1].RoomTypeCode)
                            {
                                bookResponse.CancelPolicies = roomRs.RoomTypes[r1].CancelPolicies;
                                break;
                            }
                        }
                        
                        status = true;
                        bookResponse.Status = "Success";
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), ex.Message, ex.ToString(), "Restel", false);
                    }
                }
                BookRS = bookResponse.Serialize<HotelBookRS>();
            }
            catch (Exception ex)
            {
                Audit.HotelBookingLog(traceid, Core.EventType.Book.ToString(), ex.Message, ex.ToString(), "Restel", false);
            }

            return BookRS;

        }
        /// <summary>
        /// Requires a saved check-rates reply for this trace, and LoadXml throws when there is
        /// none. It builds and sends the reservation with every passenger, then compares the
        /// supplier's total with the saved room price. On a match it returns a confirmation
        /// request; otherwise it returns an empty string, which makes Book skip the supplier call.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            XmlDocument checkRates = new XmlDocument();
            checkRates.LoadXml(Audit.FetchHotelXml("Restel/Booking/CheckRates_RS_" + traceid));
            StringBuilder sb = new StringBuilder();
            sb.Append("<peticion>");
            sb.Append("<tipo>202</tipo>");
            sb.Append("<nombre>Reseva compactada</nombre>");
            sb.Append("<agencia>RESTEL PRUEBAS</agencia>");
            sb.Append("<parametros>");
            // Part 1 of the '|'-separated HotelId is the supplier hotel code, as in GetRoomRS.
            sb.Append("<codigo_hotel>" + BookRequest.Accommodation.HotelId.Split('|')[1] + "</codigo_hotel>");
            sb.Append("<nombre_cliente>TEST</nombre_cliente>");
            sb.Append("<observaciones></observaciones>");
            sb.Append("<num_mensaje></num_mensaje>");
            sb.Append("<num_expediente></num_expediente>");
            sb.Append("<forma_pago>25</forma_pago>");
            sb.Append("<res>");
            string modifiedCode = string.Empty;
            for (int i = 0; i < BookRequest.Accommodation.RoomTypeCode.Split('|').Length; i++)
            {
                if (i < BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 2)
                    modifiedCode = modifiedCode + (string.IsNullOrEmpty(modifiedCode) ? "" : "|") + BookRequest.Accommodation.RoomTypeCode.Split('|')[i];
            }

            for (int j = 0; j < modifiedCode.Split('^').Length; j++)
                sb.Append("<lin>" + modifiedCode.Split('^')[j] + "</lin>");
            sb.Append("</res>");
            sb.Append("<comprimido>2</comprimido>");
            sb.Append("<contacto_checkin>TEST TEST TEST</contacto_checkin>");
            sb.Append("<telf_mail_contacto>666555444</telf_mail_contacto>");

            sb.Append("<paxes>");
            // Every adult gets a fixed title and age. Names pass through SecurityElement.Escape,
            // so characters such as '&' and '<' become XML entities and cannot break the request.
            for (int r = 0; r < BookRequest.Rooms.Length; r++)
            {
                for (int i = 0; i < BookRequest.Rooms[r].Adults.Length; i++)
                {
                    sb.Append("<pax>");
                    sb.Append("<titulo>Sr</titulo>");
                    sb.Append("<nombrePax>" + SecurityElement.Escape(BookRequest.Rooms[r].Adults[i].FirstName) + "</nombrePax>");
                    sb.Append("<apellidos>" + SecurityElement.Escape(BookRequest.Rooms[r].Adults[i].LastName) + "</apellidos>");
                    sb.Append("<edad>40</edad>");
                    sb.Append("</pax>");
                }
                // Children are listed only when the array exists and TotalChild is positive. Their
                // title, names and age come from the request.
                if(BookRequest.Rooms[r].Childs!=null && BookRequest.Rooms[r].TotalChild>0)
                {
                    for (int i = 0; i < BookRequest.Rooms[r].Childs.Length; i++)
                    {
                        sb.Append("<pax>");
                        sb.Append("<titulo>"+SecurityElement.Escape(BookRequest.Rooms[r].Childs[i].Title)+"</titulo>");
                        sb.Append("<nombrePax>" + SecurityElement.Escape(BookRequest.Rooms[r].Childs[i].FirstName) + "</nombrePax>");
                        sb.Append("<apellidos>" + SecurityElement.Escape(BookRequest.Rooms[r].Childs[i].LastName) + "</apellidos>");
                        sb.Append("<edad>" + BookRequest.Rooms[r].Childs[i].Age + "</edad>");
                        sb.Append("</pax>");
                    }
                }
            }
            sb.Append("</paxes>");

            sb.Append("</parametros>");
            sb.Append("</peticion>");
            string RoomReservationRQ=sb.ToString(), RoomReservationRS=string.Empty;
            // only the confirmation is handed back to Book: the reservation itself is never sent twice
            sb.Clear();
            if (GetSupplierRS(RoomReservationRQ,HotelActionURL, out RoomReservationRS))
            {
                    
                Audit.SaveXml("Restel/Booking/PreBook_RQ_" + traceid,RoomReservationRQ);
                Audit.SaveXml("Restel/Booking/PreBook_RS_" + traceid,RoomReservationRS);
                var ser = new SerializeDeserialize<Respuesta>();
                Respuesta RR = ser.DeserializeData(RoomReservationRS.Replace("<?xml version=\"1.0\"?>", ""));
                var RoomResults = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.Restel.ToString());
                var roomRs = RoomResults.Deserialize<HotelRoomRS>();


                for (int r = 0; r < roomRs.RoomTypes.Count(); r++)
                {
                    if (BookRequest.Accommodation.RoomTypeCode == roomRs.RoomTypes[r].RoomTypeCode)
                    {
                        // Both totals are rounded to whole units with Math.Round's default
                        // rounding to even. For example, 250.40 and 250.49 both become 250 and
                        // match, and 250.5 also rounds to 250.
                        if (Math.Round(roomRs.RoomTypes[r].TotalPrice) == Math.Round(Convert.ToDecimal(RR.Parametros.ImporteTotalReserva)))
                        {
                            sb.Append("<peticion>");
                            sb.Append("<nombre>Servicio de confirmación/denegación de la reserva</nombre>");
                            sb.Append("<agencia>Agencia prueba</agencia>");
                            sb.Append("<tipo>3</tipo>");
                            sb.Append("<parametros>");
                            // The locator comes from the reservation reply, so the confirmation
                            // refers to the reservation just created.
                            sb.Append("<localizador>"+ RR.Parametros.NLocalizador+"</localizador>");
                            sb.Append("<accion>AE</accion>");
                            sb.Append("</parametros>");

                            sb.Append("</peticion>");
                        }
                        break;
                    }
                }
            }



            return sb.ToString();
        }
        #endregion

        #region Cancellation Request and Response


        /// <summary>
        /// Request Supplier for Cancelling Hotel Booking
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string CancelRS = string.Empty;
            string cancelRS = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                // SupplierRef must hold the long and short locators joined by '^', the form
                // GetBookingRS produces.
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    #region CancelRequest
                    StringBuilder sb = new StringBuilder();
                    sb.Append("<peticion>");
                    sb.Append("<nombre>Servicio de anulación de reserva confirmada</nombre>");
                    sb.Append("<agencia>Agencia prueba</agencia>");
                    sb.Append("<tipo>401</tipo>");
                    sb.Append("<parametros>");
                    sb.Append("<localizador_largo>" + CancelRequest.SupplierRef.Split('^')[0] + "</localizador_largo>");
                    sb.Append("<localizador_corto>" + CancelRequest.SupplierRef.Split('^')[1] + "</localizador_corto>");
                    sb.Append("</parametros>");
                    sb.Append("</peticion>");
                    Audit.SaveXml("Restel/Cancel/RQ_" + traceid, sb.ToString());
                    if (GetSupplierRS(sb.ToString(),HotelActionURL, out cancelRS))
                    {
                        try
                        {
                            Audit.SaveXml("Restel/Certification/Scenario4/Request401.xml",sb.ToString());
                            Audit.SaveXml("Restel/Certification/Scenario4/Response401.xml",cancelRS);
                            Audit.SaveXml("Restel/Cancel/RS_" + traceid, cancelRS);
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(cancelRS);
                            HotelCancelRQRS canRS = new HotelCancelRQRS();
                            XmlNode responseNode = xmlDoc.SelectSingleNode("respuesta");
                            if (responseNode != null)
                            {
                                // Success requires a localizador_baja text containing the
                                // supplier's cancellation phrase. Text containing "Error" sets
                                // Fail. Any other reply leaves CancelStatus unset.
                                if (responseNode.SelectSingleNode("parametros/localizador_baja") != null && responseNode.SelectSingleNode("parametros/localizador_baja").InnerText.Contains("Su reserva ha sido anulada"))
                                {
                                    canRS.CancelId = responseNode.SelectSingleNode("parametros/localizador").InnerText;
                                    canRS.CancelStatus = "Success";
                                }
                                else if (responseNode.SelectSingleNode("parametros/localizador_baja") != null && responseNode.SelectSingleNode("parametros/localizador_baja").InnerText.Contains("Error"))
                                    canRS.CancelStatus = "Fail";
                            }
                            
                            CancelRS = canRS.Serialize<HotelCancelRQRS>();
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, Core.EventType.Cancel.ToString(), ex.Message, ex.ToString(), "Restel", false);
                        }
                    }
                    #endregion
                }
                else
                    Audit.Add(traceid, Core.EventType.Cancel.ToString(),"Credentials Not Found","", "Restel", false);
            }
            catch (Exception ex)
            {
                // An exception here returns its message in place of serialized XML.
                CancelRS = ex.Message;
            }
            return CancelRS;
        }
        #endregion


        #region common

        /// <summary>
        /// Sends one request to the supplier. The request XML is URL-encoded as the xml parameter
        /// and appended, with the credentials, to the URL query, and is also written as the POST
        /// body. The reply is read and its declaration and DOCTYPE removed. It returns false for
        /// the past check-in message or any exception, and on an exception pResponse holds Audit's
        /// serialized error.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string HotelActionURL, out string pResponse)
        {
            try
            {
                pRequest="xml="+HttpUtility.UrlEncode(pRequest);
                string strQuery = "codigousu=" + _userName + "&clausu=" + _password + "&afiliacio=" + _Branch.Split('^')[0] + "&secacc=" + _Branch.Split('^')[1];
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(HotelActionURL + strQuery + "&" + pRequest);
                // URL encoding yields ASCII text only, so the byte count equals the encoded
                // string's length.
                byte[] reqBytes = Encoding.ASCII.GetBytes(pRequest);
                request.Method = "POST";
                request.ContentType = "text/xml;charset=iso-8859-1";
                 request.ContentLength = reqBytes.Length;
                Stream reqStream = request.GetRequestStream();
                reqStream.Write(reqBytes, 0, reqBytes.Length);
                reqStream.Close();
                using HttpWebResponse objResponse = (HttpWebResponse)request.GetResponse();
                using StreamReader oReader = new StreamReader(objResponse.GetResponseStream(), Encoding.UTF8);
                pResponse = oReader.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>","").Replace("<!DOCTYPE respuesta SYSTEM \"http://xml.hotelresb2b.com/xml/dtd/res_disponibilidad_110.dtd\">","");
                // This reply is not treated as data. It is reported as a failed call so callers
                // log it instead of parsing it.
                if (pResponse.Contains("Check-in date cannot be earlier than the current date."))
                    return false;
            
            }
            catch (Exception ex)
            {
                pResponse = Audit.SerializeError(ex.Message, traceid);
                return false;
            }
            return true;
        }
        private bool getCredentials(System.Collections.Generic.List<HotelBookingEngine.AgentSupplierMapping> AgentSupplierMapping)
        {
            // Fills _userName, _password and _Branch by ref for the "RST" supplier key and returns
            // whether credentials were found.
            return Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref _Branch, traceid, "RST", true);
        }

        private string GetInfo(string total, string currency)
        {
            // For example, total "240.00" with currency "EU" encodes
            // "240.00|EUR|supplierdeadline". GetCheckRatesRS later reads the total back from the
            // first field.
            return EncryptDecryptData.Encode(total + "|" + getCurrency(currency) + "|supplierdeadline");
        }
        /// <summary>
        /// Matches supplier meal codes without regard to case. Several codes give "ROOM ONLY", and
        /// an unknown code gives an empty string, which passes the substring meal filters used in
        /// search and room listing.
        /// </summary>
        private string getMealType(string code)
        {
            switch (code.ToUpper())
            {
                case "AM":
                    return "Bed and Breakfast and 1 day Half Board";
                case "BB":
                    return "Bed and Breakfast";
                case "CA":
                    return "ADDITIONAL MEAL";
                case "FB":
                    return "Full Board";
                case "FI":
                    return "New Year Eve Dinner & Cotillion";
                case "GC":
                    return "Cancellation Fees";
                case "HB":
                    return "Half Board";
                case "HC":
                    return "Half Board (Dinner)";
                case "JB":
                    return "ALL INCLUSIVE W/O ALCOHOL";
                case "NS":
                    return "NO SHOW";
                case "OB":
                    return "ROOM ONLY";
                case "RO":
                    return "ROOM ONLY";
                case "TI":
                    return "ROOM ONLY";
                default:
                    return String.Empty;
            }
        }
        /// <summary>
        /// Maps the supplier's two-letter currency code to an ISO code, for example "DO" to "USD".
        /// Both "PA" and "PS" give "ARS", and any code not listed falls back to "GBP".
        /// </summary>
        private string getCurrency(string currency)
        {
            Dictionary<string, string> codeToName = new Dictionary<string, string>() { { "EU", "EUR" }, { "PA", "ARS" }, { "DC", "CAD" }, { "FS", "CHF" }, { "DO", "USD" }, { "LB", "GBP" }, { "DA", "AUD" }, { "RB", "RUB" }, { "BR", "BRL" }, { "TH", "THB" }, { "DT", "TND" }, { "IN", "INR" }, { "DE", "AED" }, { "DI", "MAD" }, { "CP", "COP" }, { "QR", "QAR" }, { "BL", "BGN" }, { "CD", "DKK" }, { "CN", "NOK" }, { "CS", "SEK" }, { "CZ", "CZK" }, { "HR", "HRK" }, { "ID", "IDR" }, { "IL", "ILS" }, { "KR", "KRW" }, { "LT", "TRY" }, { "MR", "MYR" }, { "ND", "NZD" }, { "PH", "PHP" }, { "RA", "ZAR" }, { "RO", "RON" }, { "SD", "SGD" }, { "ZL", "PLN" }, { "DF", "FJD" }, { "SA", "SAR" }, { "CF", "XOF" }, { "MT", "MZN" }, { "AM", "AMD" }, { "GE", "GEL" }, { "DN", "NAD" }, { "MK", "MKD" }, { "DP", "DOP" }, { "EG", "EGP" }, { "PE", "PEN" }, { "RS", "RSD" }, { "RP", "PKR" }, { "MO", "MOP" }, { "CL", "CLP" }, { "DZ", "DZD" }, { "DJ", "JOD" }, { "NN", "NGN" }, { "TD", "TWD" }, { "MX", "MXN" }, { "DB", "BBD" }, { "KT", "KZT" }, { "UZ", "UZS" }, { "RE", "CNY" }, { "DH", "HKD" }, { "KW", "KWD" }, { "RI", "OMR" }, { "HD", "BHD" }, { "PS", "ARS" }, { "VN", "VND" }, { "MN", "MNT" }, { "KS", "KES" }, { "KL", "LAK" }, { "RN", "NPR" }, { "IQ", "IQD" }, { "AZ", "AZN" }, { "BD", "BND" }, { "YN", "JPY" }, { "FG", "HUF" }, { "IS", "ISK" } };
            string CurrencyCode;
            if (codeToName.TryGetValue(currency, out CurrencyCode))
            {
                return CurrencyCode;
            }
            else
            {
                return "GBP";
            }
        }
        #endregion
    }
}
