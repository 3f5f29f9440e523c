/*
 * Tests of the address book controller, each run against a fresh test database. Each test seeds
 * the franchise, then either inserts addresses directly or posts them. It calls the controller
 * through db.Ready and unwraps the action result with Answer, then checks the status code, the
 * data and the rows left in Addresses and AddressGeoDatas. The Select cases add a second store, so
 * choosing the nearest store has two candidates to compare.
 */
using System;
using System.Globalization;
using System.Threading;
using BriveVex.Controllers;
using BriveVex.Models;
using BRASALIX.Models;
using Web.Utility;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    /// <summary>
    /// The address book; addresses are geocoded by the geocoder stand-in on 127.0.0.1:5081.
    /// </summary>
    public class AddressTests
    {
        /// <summary>
        /// Inserts an active, non-default Home address straight into the table for the given user,
        /// or the seeded user when none is passed, and returns its id by reading MAX(id). That is
        /// the new row only while nothing else inserts addresses in between. A null zip is stored
        /// as NULL.
        /// </summary>
        static int AddAddress(TestDb db, string zip, Guid? userId = null)
        {
            db.Execute("INSERT INTO Addresses (UserId, Type, Street, City, State, Zip, Country, NotActive, LastUpdatedOn, IsDefaultAddress) VALUES (@p0, 'Home', '9 Canal St', 'New York', 'NY', @p1, 'US', 0, '2026-01-01 00:00:00', 0)", userId ?? Seed.UserId, zip);
            return Convert.ToInt32(db.Scalar("SELECT MAX(id) FROM Addresses"));
        }

        /// <summary>
        /// All three cases post the same street with a different zip and order type. With zip 10002
        /// and order type 1 the post succeeds and one geodata row joins the address. With no zip
        /// under order type 1 the answer is 404 and nothing is stored. With no zip under order type
        /// 2 the address is stored but no geodata row joins it, so located is 0.
        /// </summary>
        [Theory]
        [InlineData("10002", 1, 200, 1L)]
        [InlineData(null, 1, 404, 0L)]
        [InlineData(null, 2, 200, 0L)]
        public void PostStoresTheAddressWithItsLocation(string zip, int orderType, int status, long located)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var address = new Address { Type = "Home", Street = "9 Canal St", City = "New York", State = "NY", Zip = zip };
                Assert.Equal(status, Answer(db.Ready(new AddressController(), Seed.UserInfo(orderType)).Post(address)).StatusCode);
                // One row for the seeded user after a 200, none after a refusal.
                Assert.Equal(status == 200 ? 1L : 0L, db.Scalar("SELECT COUNT(*) FROM Addresses WHERE UserId = @p0", Seed.UserId));
                Assert.Equal(located, db.Scalar("SELECT COUNT(*) FROM Addresses a JOIN AddressGeoDatas g ON g.AddressId = a.id WHERE a.UserId = @p0", Seed.UserId));
            }
        }

        [Fact]
        public void GeocodingReadsDotDecimalsInACommaDecimalCulture()
        {
            // The thread's culture is saved here and restored in finally so that later tests on
            // the same thread are not affected. de-DE uses a comma as its decimal separator, so a
            // culture-dependent parse would misread "-73.25".
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(-73.25, GeoLocation.Parse("40.5,-73.25").Lng);
                // Rounding makes the check depend only on a longitude near -74 coming back for
                // this street, not on its exact digits.
                Assert.Equal(-74, Math.Round(GeoService.ResolveAddress("9 Canal St, New York, NY 10002").Value.Lng));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void ListGetAndDeleteAnswerFromTheBook()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var kept = AddAddress(db, "10001");
                var gone = AddAddress(db, "10002");
                // Delete reports its outcome in Data: true for an existing id, false for an id
                // with no row.
                Assert.Equal(true, Answer(db.Ready(new AddressController()).Delete(gone)).Data);
                Assert.Equal(false, Answer(db.Ready(new AddressController()).Delete(999)).Data);
                // After the second address is deleted, listing the user's book returns only the
                // first address's id.
                Assert.Equal(new[] { kept }, ((System.Collections.Generic.List<Address>)Answer(db.Ready(new AddressController()).Get(Seed.UserId)).Data).ConvertAll(a => a.id));
                Assert.Equal(kept, ((Address)Answer(db.Ready(new AddressController()).Get(kept)).Data).id);
                Assert.Equal(404, Answer(db.Ready(new AddressController()).Get(999)).StatusCode);
            }
        }

        [Fact]
        public void AnotherUsersAddressIsNotFound()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // A random user owns the second address, so every call below, made as the seeded
                // user, must treat that address as missing.
                var other = Guid.NewGuid();
                var mine = AddAddress(db, "10001");
                var theirs = AddAddress(db, "10002", other);
                // Posting with an existing id updates that row: it is accepted for the caller's
                // own address and answered with 404 for the other user's.
                Assert.Equal(200, Answer(db.Ready(new AddressController()).Post(new Address { id = mine, Type = "Home", Street = "5 Grand St", City = "New York", State = "NY", Zip = "10002" })).StatusCode);
                Assert.Equal(404, Answer(db.Ready(new AddressController()).Post(new Address { id = theirs, Type = "Home", Street = "5 Grand St", City = "New York", State = "NY", Zip = "10002" })).StatusCode);
                Assert.Equal(404, Answer(db.Ready(new AddressController()).Get(theirs)).StatusCode);
                // Listing by the other user's id while signed in as the seeded user yields an
                // empty list rather than their address.
                Assert.Empty((System.Collections.Generic.List<Address>)Answer(db.Ready(new AddressController()).Get(other)).Data);
                Assert.Equal(404, Answer(db.Ready(new AddressController(), Seed.UserInfo(1)).Select(theirs, true)).StatusCode);
                Assert.Equal(false, Answer(db.Ready(new AddressController()).Delete(theirs)).Data);
                // Owner, street and NotActive are concatenated into one string, which proves the
                // refused update and delete left the row unchanged: same owner, original street,
                // still active (0).
                Assert.Equal(other + "|9 Canal St|0", db.Scalar("SELECT UserId || '|' || Street || '|' || NotActive FROM Addresses WHERE id = @p0", theirs));
            }
        }

        /// <summary>
        /// Zip 10001 without force keeps the seeded store with no message. Zip 10002 without force
        /// keeps it but warns that the address belongs to a different store. Zip 10002 with force
        /// switches to the store added below. A missing zip, or 90012, finds no store, keeps the
        /// seeded one and reports NoStoreFoundMessage.
        /// </summary>
        [Theory]
        [InlineData("10001", false, "33333333-3333-3333-3333-333333333333", null)]
        [InlineData("10002", false, "33333333-3333-3333-3333-333333333333", "AddressFoundInDifferentStoreWarning")]
        [InlineData("10002", true, "55555555-5555-5555-5555-555555555555", null)]
        [InlineData(null, true, "33333333-3333-3333-3333-333333333333", "NoStoreFoundMessage")]
        [InlineData("90012", true, "33333333-3333-3333-3333-333333333333", "NoStoreFoundMessage")]
        public void SelectPicksTheNearestStoreForDelivery(string zip, bool force, string store, string error)
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // Adds a second store at fixed coordinates so that Select has two stores to choose
                // between.
                Seed.Store(db, Guid.Parse("55555555-5555-5555-5555-555555555555"), "200", "Downtown", 40.71578, -73.986);
                var result = Answer(db.Ready(new AddressController(), Seed.UserInfo(1)).Select(AddAddress(db, zip), force));
                // The response wrapper's Error stays null in every case; each outcome is reported
                // through the view model's Error instead.
                Assert.Null(result.Error);
                var vm = (AddressViewModel)result.Data;
                Assert.Equal(error, vm.Error);
                // The store is read from the cart when one exists, otherwise from CurrentStore.
                Assert.Equal(Guid.Parse(store), vm.Cart?.Store.id ?? vm.CurrentStore.id);
            }
        }
    }
}
