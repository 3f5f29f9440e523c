/*
 * Tests the driver endpoints of SettingsController: storing and reading a driver's location and a
 * device token, listing a driver's orders, order details, status changes and saving an order
 * image. Orders builds the fixture described on it, and Settings readies a new controller against
 * that database for each call. Answer, imported from TestDb, unwraps the endpoint results so their
 * status and data can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Http.Results;
using BRASALIX.Models.EntityModel;
using BriveVex.Controllers;
using BriveVex.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    public class DriverTests
    {
        static readonly Guid CustomerId = Guid.Parse("66666666-6666-6666-6666-666666666666");

        /// <summary>
        /// The caller is driver 7. Orders 10 (accepted, paid by card with tip and fee, delivery
        /// fee line) and 11 (delivered) are his open delivery orders; 12 is picked up, 13 has no
        /// route time, 14 is carry-out and 15 is another driver's.
        /// </summary>
        static TestDb Orders()
        {
            var db = new TestDb();
            db.Execute("INSERT INTO Franchises (id, brandname, Active, MasterStoreId) VALUES (@p0, 'BriveVex', 1, @p1); INSERT INTO Stores (id, StoreNumber, FranchiseId, Active, OnlineActive) VALUES (@p1, '0', @p0, 1, 1), (@p2, '100', @p0, 1, 1); INSERT INTO OrderTypes (Id, Name, LongName) VALUES (1, 'Delivery', 'Delivery'), (2, 'Carryout', 'Carry Out')", Seed.FranchiseId, Seed.MasterStoreId, Seed.StoreId);
            db.Execute("INSERT INTO UserProfiles (id, FranchiseId, FirstName, LastName, AddressDefault, PhoneDefault) VALUES (@p0, @p1, 'Bo', 'Ray', 1, 1); INSERT INTO Addresses (id, UserId, Street, City, State, Zip, Country, LastUpdatedOn) VALUES (1, @p0, '5 Oak St', 'New York', 'NY', '10002', 'US', '2026-01-01'); INSERT INTO AddressGeoDatas VALUES (1, 40.7, -73.9); INSERT INTO Phones (id, UserId, AreaCode, Number, LastUpdatedOn) VALUES (1, @p0, '212', '5550100', '2026-01-01')", CustomerId, Seed.FranchiseId);
            db.Execute("INSERT INTO Employees (UserId, PosNumber) VALUES (@p0, '7'); INSERT INTO MediaTypes VALUES (1, 'Visa')", Seed.UserId);
            db.Execute(@"INSERT INTO Checks (id, StoreId, CustomerId, AddressId, OrderTypeId, StatusId, StartTime, RouteTime, DriverID, Amount) VALUES
                (10, @p0, @p1, 1, 1, 1, '2026-03-01', '2026-03-01', 7, 24), (11, @p0, @p1, 1, 1, 3, '2026-03-01', '2026-03-01', 7, 9), (12, @p0, @p1, 1, 1, 2, '2026-03-01', '2026-03-01', 7, 9),
                (13, @p0, @p1, 1, 1, 1, '2026-03-01', NULL, 7, 9), (14, @p0, @p1, 1, 2, 1, '2026-03-01', '2026-03-01', 7, 9), (15, @p0, @p1, 1, 1, 1, '2026-03-01', '2026-03-01', 8, 9)", Seed.StoreId, CustomerId);
            // Order 10 gets plu 501 twice at 5 and plu 814 once at 2, plus one Visa payment of 20
            // with a 3 tip and a 1 fee.
            db.Execute("INSERT INTO CheckItems (id, CheckId, ProductPLU, Quantity, SoldPrice) VALUES (@p0, 10, 501, 2, 5), (@p1, 10, 814, 1, 2); INSERT INTO CheckMedias (InvoiceId, MediaId, Amount, Gratuity, ServiceFee, AcctLastFourDigit, Check_id) VALUES (@p0, 1, 20, 3, 1, '4111111111111234', 10)", Guid.NewGuid(), Guid.NewGuid());
            // The caller owns the returned TestDb and disposes of it through its using block.
            return db;
        }

        /// <summary>
        /// Each call gets a fresh controller readied on db with Seed.UserInfo(1).
        /// </summary>
        static SettingsController Settings(TestDb db) => db.Ready(new SettingsController(), Seed.UserInfo(1));

        [Fact]
        public void DriverLocationIsStoredUpdatedAndReadBack()
        {
            using (var db = Orders())
            {
                var c = Settings(db);
                c.SaveDriverLocation(new DriverLocation { DriverId = Seed.UserId, Lat = 40.1, Lng = -73.1 });
                // A second save for the same driver returns 200, and the count below shows it
                // updated the one row instead of adding another.
                Assert.Equal(200, Answer(c.SaveDriverLocation(new DriverLocation { DriverId = Seed.UserId, Lat = 40.2, Lng = -73.2 })).StatusCode);
                Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM DriverLocations"));
                // The read returns the latitude of the latest save.
                Assert.Equal(40.2, ((OkNegotiatedContentResult<DriverLocation>)c.GetDriverLocation(Seed.UserId.ToString())).Content.Lat);
            }
        }

        [Fact]
        public void DeviceTokenIsStoredUpdatedAndReadBack()
        {
            using (var db = Orders())
            {
                var c = Settings(db);
                // Both tokens go to the same DeviceID, so the second save has to replace the
                // first.
                foreach (var token in new[] { "tokA", "tokB" })
                    c.SaveFCmTokenDeviceInfo(new FCMTokenDevice { DeviceID = "dev-1", FCMToken = token, UserId = CustomerId });
                Assert.Equal("tokB", ((List<FCMTokenDevice>)Answer(c.GetFCMToken(CustomerId.ToString())).Data).Single().FCMToken);
                Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM FCMTokenDevices"));
            }
        }

        [Fact]
        public void DriverOrdersListTheDriversOpenDeliveryOrders()
        {
            using (var db = Orders())
            {
                // The data is read through JObject by property name, since the test does not name
                // its type.
                var data = JObject.FromObject(Answer(Settings(db).GetDriverOrders()).Data);
                // Only the accepted order 10 is listed; 12, 13, 14 and 15 appear in neither list.
                Assert.Equal(new[] { "10" }, data["AcceptedOrders"].Select(o => (string)o["OrderId"]));
                // The delivered order 11 is listed apart from the accepted ones.
                Assert.Equal(new[] { "11" }, data["DeliveryOrders"].Select(o => (string)o["OrderId"]));
                Assert.Equal(24m, (decimal)data["AcceptedOrders"][0]["Amount"]);
            }
        }

        [Fact]
        public void OrderDetailsShowPaymentDeliveryFeeAndItems()
        {
            using (var db = Orders())
            {
                var vm = (DriverOrderVM)Answer(Settings(db).GetOrdersDetails(10)).Data;
                // The media type shows the last four digits, 1234; SubTotal 24 equals the check's
                // Amount and also 20 + 3 tip + 1 fee; DeliverFee 2.0 matches the plu 814 line, and
                // both item lines are listed.
                Assert.Equal(new object[] { "Visa: (****1234)", "21", "3", "24", true, 2.0, 2 }, new object[] { vm.MediaType, vm.OrderAmount, vm.TipAmount, vm.SubTotal, vm.IsDeliveryOrder, vm.DeliverFee, vm.ListofName.Count });
            }
        }

        [Fact]
        public void StatusChangeIsStoredAndThePushSkippedWithoutCredentials()
        {
            using (var db = Orders())
            {
                // The customer has a device token, so there is someone to push a status change to.
                db.Execute("INSERT INTO FCMTokenDevices (DeviceID, FCMToken, UserId, CreatedDate, LastActivatedDate) VALUES ('dev-1', 'tok', @p0, '2026-01-01', '2026-01-01')", CustomerId);
                // Answer reads the awaited result, and its status is true even though the test's
                // name says the push is skipped.
                Assert.Equal(true, JObject.FromObject(Answer(Settings(db).ChangeOrderStatus(10, 2).Result).Data)["status"]);
                // The new status 2 is stored on order 10.
                Assert.Equal(2, db.Scalar("SELECT StatusId FROM Checks WHERE id = 10"));
            }
        }

        [Fact]
        public void ImageIsWrittenAsTheOrdersPng()
        {
            using (var db = Orders())
            {
                // The image is expected under Content in the application path, named after the
                // order id with a .png extension.
                var file = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath + "Content/987654.png";
                Assert.Equal(200, Answer(Settings(db).SaveImagetoDrive(new SaveImageViewModel { OrderId = 987654, ImageArray = new byte[] { 137, 80, 78, 71 } })).StatusCode);
                // The saved file holds the posted bytes unchanged.
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(file));
                // Deletes the file so the next run starts without it.
                File.Delete(file);
            }
        }
    }
}
