/*
 * Exercises the Restel hotel source end to end through IHotel against a local supplier server that
 * a class fixture starts once and points Restel at. Each test builds requests from shared helpers
 * and calls the jobs in the order a booking needs: search, price, check rates, book, cancel. A
 * booking test only succeeds after the earlier calls in that chain have run. Assertions pin the
 * hotels, prices, boards and filters that the server answers with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Core;
using HotelBookingEngine;
using HotelSources;
using RestelServer;
using Xunit;

namespace RestelTests
{
    // Each job of Restel through IHotel, against the supplier stand-in started here on a free port.
    public class RestelTests : IClassFixture<RestelTests.StandIn>
    {
        public class StandIn
        {
            /// <summary>
            /// xUnit builds this fixture once for the whole test class, so the server is started
            /// and Restel's endpoint is set before any test runs.
            /// </summary>
            public StandIn()
            {
                // Binding to port 0 makes the operating system pick a free port, which is read
                // back and reused for the server prefix.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                // The probe is stopped so the port is free again for the server to bind.
                probe.Stop();
                new SupplierServer().Start(prefix);
                // HotelActionURL is static, so every Restel instance created later, including the
                // extra ones in the concurrency test, sends to this server.
                Restel.HotelActionURL = prefix + "xml/listen_xml.jsp?";
            }
        }

        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own Restel and its own
        /// trace id.
        /// </summary>
        private readonly IHotel restel = new Restel();
        private readonly string traceId = Guid.NewGuid().ToString();
        /// <summary>
        /// Thirty days ahead keeps check-in in the future whenever the tests run.
        /// CheckInBeforeTodayFindsNoHotels shows a past date returns nothing.
        /// </summary>
        private static readonly DateTime CheckIn = DateTime.Today.AddDays(30);
        /// <summary>
        /// This hotel id is the first hotel code the search of PMI returns, and the price, book and
        /// cancel helpers all work on it.
        /// </summary>
        private const string PlayaSol = "GT1001|000101";

        private List<AgentSupplierMapping> Mapping()
        {
            return new List<AgentSupplierMapping> { new AgentSupplierMapping { SupplierCode = "RST", UserName = "RSTUSER", Password = "RSTPASS", Branch = "RS^55501^AGENT1" } };
        }

        /// <summary>
        /// Builds a single room for two adults in the given comma-separated city codes. Stay end is
        /// check-in plus nights, so the default gives a three-night stay.
        /// </summary>
        private HotelSearchRQ SearchRQ(string cities, DateTime checkIn, string mealType = null, int nights = 3)
        {
            return new HotelSearchRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = Mapping(),
                GeneralInfo = new GeneralInfo { RequestedCurrency = "GBP" },
                Request = new Request
                {
                    HotelCity = new HotelCity { RestelCode = cities, GTCityId = "BAL", CityName = "Palma" },
                    StayDateRange = new StayDateRange { Start = checkIn, End = checkIn.AddDays(nights) },
                    Rooms = new[] { new RoomStayCandidatesType { GuestCounts = new[] { new GuestCountType { PaxCode = "10", Count = "2" } } } },
                    MealType = mealType
                }
            };
        }

        private HotelSearchRS Search(HotelSearchRQ request, IHotel hotel = null)
        {
            // The response is passed by ref and filled in, so its list and filter are created
            // beforehand rather than left null.
            HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
            (hotel ?? restel).Search(request, ref response);
            return response;
        }

        private HotelRoomRS SearchAndPrice(string hotelId, HotelSearchRQ request = null)
        {
            // Runs the search with the same request before pricing, so the price call comes after
            // a search sharing its trace id and dates.
            request = request ?? SearchRQ("PMI", CheckIn);
            Search(request);
            return restel.Price(request, hotelId).Deserialize<HotelRoomRS>();
        }

        private Accommodation Room(HotelRoomRS rooms)
        {
            // Takes the first priced room type. Its code is what check rates and book both carry.
            return new Accommodation { HotelId = PlayaSol, RoomTypeCode = rooms.RoomTypes[0].RoomTypeCode };
        }

        private CheckRatesRS CheckRates(Accommodation room)
        {
            // PrePaymentDeadline of 2 feeds the penalty start date asserted in
            // CheckRatesGivesTheCancellationPolicy, and the stay matches the three nights of
            // SearchRQ.
            return restel.CheckRates(new CheckRatesRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = Mapping(),
                Accommodation = room,
                GeneralInfo = new GeneralInfo { RequestedCurrency = "GBP" },
                Agent = new Agent { PrePaymentDeadline = 2, UserName = "agent1" },
                StayDateRange = new StayDateRange { Start = CheckIn, End = CheckIn.AddDays(3) }
            }).Deserialize<CheckRatesRS>();
        }

        private string Book(Accommodation room, string lastName = "Smith")
        {
            // The same guest is passed twice to fill the room's two adults.
            Guest guest = new Guest { Title = "Mr", FirstName = "John", LastName = lastName, Age = "40" };
            return restel.Book(new HotelBookRQ
            {
                TraceId = traceId,
                FileBookingId = "FB-" + traceId,
                AgentSupplierMapping = Mapping(),
                Agent = new Agent { UserName = "agent1" },
                Accommodation = room,
                Rooms = new[] { new BookRoom { Adults = new[] { guest, guest } } }
            });
        }

        /// <summary>
        /// Chains the full order of search, price, check rates and then book.
        /// BookWithoutCheckRatesBooksNothing shows that skipping check rates yields an empty
        /// result.
        /// </summary>
        private HotelBookRS CheckAndBook(string lastName = "Smith")
        {
            Accommodation room = Room(SearchAndPrice(PlayaSol));
            CheckRates(room);
            return Book(room, lastName).Deserialize<HotelBookRS>();
        }

        private HotelCancelRQRS Cancel(string supplierRef)
        {
            return restel.CancelBookingRQRS(new HotelCancelRQRS { TraceId = traceId, AgentSupplierMapping = Mapping(), SupplierRef = supplierRef }).Deserialize<HotelCancelRQRS>();
        }

        [Fact]
        public void SearchOneCityPricesTheMappedHotelsAndFillsTheFilter()
        {
            HotelSearchRS response = Search(SearchRQ("PMI", CheckIn));

            Assert.Equal(new[] { "GT1001|000101", "GT1002|000102" }, response.HotelStays.Select(s => s.BasicPropertyInfo.HotelCode));
            // 180 for the three-night stay matches the ROOM ONLY total that Price lists first for
            // the same hotel.
            Assert.Equal(180m, response.HotelStays[0].TotalAmount);
            Assert.Equal("Room Only,Bed & Breakfast", response.Filter.Meals);
            Assert.Equal("4,5", response.Filter.HotelRating);
        }

        [Fact]
        public void PriceListsTheHotelsRoomTypesWithCodes()
        {
            HotelRoomRS rooms = SearchAndPrice(PlayaSol);

            Assert.Equal(new[] { "ROOM ONLY", "Bed and Breakfast", "Half Board" }, rooms.RoomTypes.Select(r => r.BoardBasis));
            Assert.Equal(new[] { 180m, 225m, 285m }, rooms.RoomTypes.Select(r => r.TotalPrice));
            Assert.All(rooms.RoomTypes, r => Assert.StartsWith("000101#1#DBL#", r.RoomTypeCode));
        }

        [Fact]
        public void CheckRatesGivesTheCancellationPolicy()
        {
            CheckRatesRS rates = CheckRates(Room(SearchAndPrice(PlayaSol)));

            Assert.Equal("Success", rates.Status);
            CancelPenaltyType penalty = Assert.Single(rates.CancelPolicies.CancelPenalties);
            // Expects the single penalty to start five days before check-in, that is CheckIn minus
            // 3 minus the deadline of 2, with an amount equal to the room total.
            Assert.Equal(CheckIn.AddDays(-3 - 2), penalty.Start);
            Assert.Equal(180m, penalty.AmountPercent.Amount);
        }

        [Fact]
        public void BookConfirmsWithTwoLocators()
        {
            HotelBookRS booking = CheckAndBook();

            Assert.Equal("Success", booking.Status);
            // The supplier reference must be two word tokens joined by a caret, the form Cancel
            // later sends back.
            Assert.Matches(@"^\w+\^\w+$", booking.SupplierRef);
        }

        [Fact]
        public void BookSendsAGuestNameWithMarkupCharacters()
        {
            // The ampersand in the last name must reach the supplier escaped, or the booking would
            // not come back as Success.
            Assert.Equal("Success", CheckAndBook("Smith & Jones").Status);
        }

        [Fact]
        public void CancelCancelsTheBooking()
        {
            string supplierRef = CheckAndBook().SupplierRef;

            HotelCancelRQRS cancel = Cancel(supplierRef);
            Assert.Equal("Success", cancel.CancelStatus);
            Assert.False(string.IsNullOrEmpty(cancel.CancelId));
        }

        [Fact]
        public void SearchOfSeveralCitiesGathersTheirHotels()
        {
            HotelSearchRS response = Search(SearchRQ("PMI,IBZ", CheckIn));

            // Results are sorted before comparing, so the test does not depend on which city's
            // hotels arrive first.
            Assert.Equal(new[] { "GT1001|000101", "GT1002|000102", "GT2001|000201" }, response.HotelStays.Select(s => s.BasicPropertyInfo.HotelCode).OrderBy(c => c));
        }

        [Fact]
        public void ARepeatedSearchIsAnsweredAndRefilteredByMealTypeFromTheCache()
        {
            Search(SearchRQ("PMI", CheckIn));
            // An identical repeat search must still give both hotels. The third search differs
            // only by meal type and must narrow to the one hotel with Full Board, priced 3 nights
            // × 170 = 510.
            Assert.Equal(2, Search(SearchRQ("PMI", CheckIn)).HotelStays.Count);

            HotelSearchRS response = Search(SearchRQ("PMI", CheckIn, "Full Board"));
            HotelStay stay = Assert.Single(response.HotelStays);
            Assert.Equal("GT1002|000102", stay.BasicPropertyInfo.HotelCode);
            Assert.Equal(3 * 170m, stay.TotalAmount);
        }

        [Fact]
        public void BoardInTheHotelIdLimitsThePricedRooms()
        {
            // A board name appended after a bar in the hotel id limits pricing to that board. The
            // request says "Bed & Breakfast", while the returned BoardBasis reads "Bed and
            // Breakfast".
            RoomsType room = Assert.Single(SearchAndPrice(PlayaSol + "|Bed & Breakfast").RoomTypes);
            Assert.Equal("Bed and Breakfast", room.BoardBasis);
        }

        [Fact]
        public void SearchPricesAHotelAtItsCheapestRate()
        {
            // One night in IBZ returns one hotel, and its total must be its cheapest rate, 70.
            Assert.Equal(70m, Assert.Single(Search(SearchRQ("IBZ", CheckIn, nights: 1)).HotelStays).TotalAmount);
        }

        [Fact]
        public void ConcurrentSearchesKeepTheirAgentsCredentials()
        {
            // Each agent runs ten sequential searches, each on a fresh Restel with a unique trace
            // id. LongRunning gives each agent its own thread, so both run at the same time.
            Func<string, Task<int[]>> agent = password => Task.Factory.StartNew(() => Enumerable.Range(0, 10).Select(i =>
            {
                HotelSearchRQ request = SearchRQ("PMI", CheckIn);
                request.TraceId = traceId + password + i;
                request.AgentSupplierMapping[0].Password = password;
                return Search(request, new Restel()).HotelStays.Count;
            }).ToArray(), TaskCreationOptions.LongRunning);
            Task<int[]> valid = agent("RSTPASS"), wrong = agent("WRONG");

            // The valid password must find both hotels every time and the wrong one must find
            // none, so one agent's credentials never leak into the other's requests.
            Assert.All(valid.Result, count => Assert.Equal(2, count));
            Assert.All(wrong.Result, count => Assert.Equal(0, count));
        }

        [Fact]
        public void CheckInBeforeTodayFindsNoHotels()
        {
            Assert.Empty(Search(SearchRQ("PMI", DateTime.Today.AddDays(-1))).HotelStays);
        }

        [Fact]
        public void BookWithoutCheckRatesBooksNothing()
        {
            // An empty string from Book means no booking was made.
            Assert.Equal(string.Empty, Book(Room(SearchAndPrice(PlayaSol))));
        }

        [Fact]
        public void BookDoesNotSendTheReservationAgainWhenItsTotalDiffersFromThePrice()
        {
            HotelSearchRQ request = SearchRQ("PMI", CheckIn);
            request.GeneralInfo.RequestedCurrency = "EUR";
            // Asking for EUR with a 1.2 conversion from GBP makes the priced total differ from the
            // supplier's amount. Book is then expected to return an empty string instead of
            // sending the reservation again.
            request.CurrencyConversion = new List<CurrencyConversion> { new CurrencyConversion { FromCurrency = "GBP", CurrentConversionFactor = 1.2m } };
            Accommodation room = Room(SearchAndPrice(PlayaSol, request));
            CheckRates(room);

            Assert.Equal(string.Empty, Book(room));
        }

        [Fact]
        public void CancelOfAnUnknownBookingFails()
        {
            // An unknown reference in the caret-joined form must come back as Fail, not as an
            // exception.
            Assert.Equal("Fail", Cancel("RS9999^S9999").CancelStatus);
        }
    }
}
