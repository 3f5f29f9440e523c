/*
 * Drives StoreController's store lookup, hours and order type actions against the seed stores plus
 * Near and Far, which Stores adds. Stores makes Near closed right now for carry-out by moving its
 * hours two hours ahead, and gives it a closed special day for dine-in, so one search shows each
 * status. Locating by address goes through the geocoder that TestDb starts on port 5081. Failure
 * answers are checked by their 400 status read through Answer.
 */
using System;
using System.Linq;
using BriveVex.Controllers;
using BriveVex.Models;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Instance fields, so each test gets new ids.
        /// </summary>
        readonly Guid Near = Guid.NewGuid(), Far = Guid.NewGuid();

        /// <summary>
        /// Near (about 2.5 miles from the seed store) is closed now for carry-out and has a closed
        /// special day for dine-in; Far is about 80 miles away. Stores keep UTC (TimeZone 0).
        /// </summary>
        void Stores(TestDb db)
        {
            Seed.Franchise(db);
            Seed.Store(db, Near, "2101", "Lower East", 40.71578, -73.986);
            Seed.Store(db, Far, "2102", "Philadelphia", 39.9526, -75.1652);
            // TimeOfDay plus two hours, where Hours wraps past midnight. At 13:40 this gives
            // 15:40, so carry-out runs 15:00 to 17:00 and is closed now. At 22:30 it gives 0:30,
            // so the hours become 00:00 to 02:00.
            var open = DateTime.UtcNow.TimeOfDay.Add(TimeSpan.FromHours(2));
            db.Execute("UPDATE StoreOrderTypeHours SET SunOpen = @p1, MonOpen = @p1, TueOpen = @p1, WedOpen = @p1, ThuOpen = @p1, FriOpen = @p1, SatOpen = @p1, SunClose = @p2, MonClose = @p2, TueClose = @p2, WedClose = @p2, ThuClose = @p2, FriClose = @p2, SatClose = @p2 WHERE StoreId = @p0 AND OrderTypeId = 2",
                Near, new TimeSpan(open.Hours, 0, 0).ToString(), new TimeSpan((open.Hours + 2) % 24, 0, 0).ToString());
            db.Execute("INSERT INTO StoreSpecialHourReasons (Id, Name) VALUES (1, 'Holiday')");
            // Closed today for order type 4 with reason 1, whose name Holiday is expected as the
            // dine-in status.
            db.Execute("INSERT INTO StoreSpecialHours (storeId, Date, OrderTypeId, Closed, ReasonId) VALUES (@p0, @p1, 4, 1, 1)", Near, DateTime.UtcNow.Date);
        }

        [Fact]
        public void LocateListsTheStoresInTheRadiusNearestFirstWithTheStatusOfEachOrderType()
        {
            using (var db = new TestDb())
            {
                Stores(db);
                // From this point Near is nearer than the seed store, and neither Far nor the
                // master store may appear.
                var list = Json(db.Ready(new StoreController()).LocateStores(40.72, -73.987))["List"];
                Assert.Equal(new[] { Near, Seed.StoreId }, list.Select(s => (Guid)s["StoreId"]));
                // The statuses follow order types 1, 2 and 4: delivery is open, carry-out is
                // closed by its hours, and dine-in is closed by the special day.
                Assert.Equal(new[] { null, "StoreClosed", "Holiday" }, list[0]["ordertypes"].Select(o => (string)o["Status"]));
                Assert.Equal(new string[] { null, null, null }, list[1]["ordertypes"].Select(o => (string)o["Status"]));
            }
        }

        [Theory]
        [InlineData("5 Grand St, New York, NY 10002", true)]
        [InlineData("Nowhere", false)]
        public void LocateByAddressSearchesAroundWhereTheGeocoderPutsIt(string addr, bool found)
        {
            using (var db = new TestDb())
            {
                Stores(db);
                // Only an address is given, so the stores found depend on where the geocoder
                // places it. "Nowhere" must yield an empty list rather than a failure.
                var list = Json(db.Ready(new StoreController()).LocateStores(addr: addr))["List"];
                Assert.Equal(found ? new[] { Near, Seed.StoreId } : new Guid[0], list.Select(s => (Guid)s["StoreId"]));
            }
        }

        [Theory]
        [InlineData("33333333-3333-3333-3333-333333333333")]
        [InlineData("100")]
        public void StoreAnswersByIdOrStoreNumber(string id)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var store = Json(new StoreController().StoreById(id))["List"][0];
                // The address joins street, city, state and ZIP, and storehours has one entry per
                // order type Seed gives the store.
                Assert.Equal(new object[] { "100", "1 Main St, New York, NY 10001", 3 }, new object[] { (string)store["StoreNumber"], (string)store["Address"], store["storehours"].Count() });
            }
        }

        [Fact]
        public void AnUnknownStoreAnswersAFailure()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var unknown = Guid.NewGuid();
                var c = db.Ready(new StoreController());
                // An unknown store number or id fails with 400 from each of these three actions,
                // while StoreOrderType answers an empty list instead.
                Assert.Equal(new[] { 400, 400, 400 }, new[] { c.StoreById("999999"), c.SelectStoreById(unknown.ToString()), c.StoreHourWeekly(unknown) }.Select(r => Answer(r).StatusCode));
                Assert.Empty(Json(c.StoreOrderType("999999")));
            }
        }

        [Fact]
        public void AStoreWhoseAddressHasNoLocationIsAnsweredAndSelected()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // Removes the store's geodata, so its address has no latitude or longitude.
                db.Execute("DELETE FROM AddressGeoDatas WHERE AddressId IN (SELECT id FROM Addresses WHERE StoreId = @p0)", Seed.StoreId);
                var c = db.Ready(new StoreController());
                Assert.Equal(new[] { 200, 200 }, new[] { c.StoreById("100"), c.SelectStoreById("100") }.Select(r => Answer(r).StatusCode));
            }
        }

        [Fact]
        public void SelectStoreAnswersTheStoreAndItsWeekAndSavesItForASignedInUser()
        {
            using (var db = new TestDb())
            {
                Stores(db);
                db.Execute("INSERT INTO UserProfiles (id, FranchiseId, Email, StoreDefault) VALUES (@p0, @p1, 'ann@example.com', @p2)", Seed.UserId, Seed.FranchiseId, Seed.StoreId);
                // A second address for Near with no city or state, which the answer must list
                // after the address Seed gave it.
                db.Execute("INSERT INTO Addresses (StoreId, Type, Street, Zip, NotActive, LastUpdatedOn, IsDefaultAddress) VALUES (@p0, 'Store', '2 Side St', '10002', 0, '2026-01-01 00:00:00', 0)", Near);
                var token = TokenManager.GenerateToken("ann@example.com", Seed.UserId.ToString());
                var data = Json(db.Ready(new StoreController(), Seed.UserInfo(token: token)).SelectStoreById(Near.ToString()));
                // 21 hours means seven days for each of the store's three order types.
                Assert.Equal(new object[] { "2101", 21 }, new object[] { (string)data["List"][0]["StoreNumber"], data["StoreHours"].Count() });
                Assert.Equal(new[] { "1 Main St", "2 Side St" }, data["List"][0]["Addresses"].Select(a => (string)a["Street"]));
                // SelectStoreById moved the signed-in user's StoreDefault from the seed store to
                // Near.
                Assert.Equal(Near, db.Scalar("SELECT StoreDefault FROM UserProfiles"));
            }
        }

        [Fact]
        public void StoreHourWeeklyStartsToday()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var list = Json(new StoreController().StoreHourWeekly(Seed.StoreId))["List"];
                // 21 = 7 days × 3 order types. The first two distinct days must be today and
                // tomorrow by the local date.
                Assert.Equal(21, list.Count());
                Assert.Equal(new[] { DateTime.Today.DayOfWeek.ToString(), DateTime.Today.AddDays(1).DayOfWeek.ToString() }, list.Select(h => (string)h["Day"]).Distinct().Take(2));
            }
        }

        [Fact]
        public void StoreOrderTypesAreThoseWithHours()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                Seed.Store(db, Near, "2101", "Lower East", 40.71578, -73.986);
                // Dropping the dine-in hours drops order type 4 from the answer.
                db.Execute("DELETE FROM StoreOrderTypeHours WHERE StoreId = @p0 AND OrderTypeId = 4", Near);
                Assert.Equal(new[] { 1, 2 }, Json(new StoreController().StoreOrderType(Near.ToString())).Select(o => (int)o["Id"]));
            }
        }

        [Fact]
        public void OrderTypesAreTheWebOnes()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // Order type 4 has WebOnly 0, so only types 1 and 2 are answered.
                Assert.Equal(new[] { 1, 2 }, Json(new StoreController().GetOrderTypes()).Select(o => (int)o["Id"]));
            }
        }

        [Fact]
        public void TimingIsTheWeekOfTheUsersOrderType()
        {
            using (var db = new TestDb())
            {
                Stores(db);
                // The caller's UserInfo names order type 1 at Near, so the week must hold seven
                // entries, all for that type.
                var week = Json(db.Ready(new StoreController(), Seed.UserInfo(1, storeId: Near)).StoreTimingByOrderId());
                Assert.Equal(Enumerable.Repeat(1, 7), week.Select(d => (int)d["OrderTypeId"]));
            }
        }
    }
}
