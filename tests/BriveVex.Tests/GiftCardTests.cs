/*
 * Drives OrderController's gift-card and merchandise actions against a TestDb seeded by Rows. Card
 * approval comes from the static HpsStandIn.Approve flag, which each purchase test sets and
 * Dispose clears. The "Payments" collection attribute makes xUnit run these tests one after
 * another with others in that collection, so the shared flag is not raced. Purchase tests check
 * what the order wrote: Checks rows, card 1's IsSold and IsLocked flags, the card balance, or the
 * charged amount. ArcherAmount sends one call to a local HttpListener and reads the amount that
 * was serialised. The remaining tests check page models, a price lookup and event time slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BriveVex.Controllers;
using BriveVex.Models;
using BRASALIX.Utility.Payment;
using SecureSubmit;
using Newtonsoft.Json.Linq;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    /// <summary>
    /// E-gift cards and event merchandise, sold at the gift-card store (store 100 here).
    /// </summary>
    [Collection("Payments")]
    public class GiftCardTests : IDisposable
    {
        /// <summary>
        /// Approve is static, so without this reset an approving test would leave later tests
        /// approving too.
        /// </summary>
        public void Dispose() { HpsStandIn.Approve = false; }

        static void Rows(TestDb db)
        {
            // Shop.Rows lays down the shared shop rows; the products below are added on top of
            // them.
            Shop.Rows(db);
            // PLU 1146 at 4.95 is what the gift-card page reports as DeliveryCharges.
            Shop.Product(db, 1146, "Fees", 4.95m);
            // The issue product. LockedGiftCardsAreReleasedWhenTheOrderFails deletes it to force a
            // 404.
            Shop.Product(db, 5001, "_eGiftCard", 0, "Issue");
            Shop.Product(db, 5002, "_eGiftCard", 0, "Recharge");
            Shop.Product(db, 6001, "Merch", 20, "Shirt", "M");
            Shop.Product(db, 6002, "Merch", 22, "Shirt", "L");
            Shop.Product(db, 6003, "Merch", 15, "Cap");
            Shop.Product(db, 6900, "EventInfo", 0);
            // Card 1 starts unsold and unlocked, and card 2 is already sold. The purchase tests
            // inspect card 1.
            db.Execute("INSERT INTO GiftCards (CardNumber, IsLocked, IsSold) VALUES ('7002000000000001', 0, 0), ('7002000000000002', 0, 1)");
            // The amounts are inserted as 50 then 25, but the page lists them as "25 50", so they
            // come back in ascending order.
            db.Execute("INSERT INTO GiftCardDenominations (Amount) VALUES (50), (25)");
            // The event window runs from 2020 to 2099, so it is open when the tests run.
            // EventDatePlu points at the EventInfo product 6900.
            db.Execute("INSERT INTO Events (franchiseid, EventName, EventTitle, ProductCategory, StartDate, EndDate, OrderTypeId, ChargeCreditCard, EventDatePlu, EventDateDes) VALUES (@p0, 'fair', 'Fair', 'Merch', '2020-01-01 00:00:00', '2099-01-01 00:00:00', 2, 1, 6900, 'Date: ')", Seed.FranchiseId);
            // A single event day running from 10:00 to 11:00, which EventTimes splits into quarter
            // hours.
            db.Execute("INSERT INTO EventDates (EventID, EventDate, StartHour, EndHour) VALUES (1, '2026-07-04 00:00:00', '2026-07-04 10:00:00', '2026-07-04 11:00:00')");
        }

        static CompleteOrderViewModel Guest(CompleteOrderViewModel order)
        {
            // Mutates the given order and returns it, so the call can wrap Shop.Order inline.
            order.GuestInfo = new GuestViewModel { FirstName = "Bo", LastName = "Ray", Email = "bo@example.com", PhoneNumber = "2125550100" };
            return order;
        }

        [Fact]
        public void GiftCardPageListsDenominationsAndShipping()
        {
            using (var db = new TestDb())
            {
                Rows(db);
                var gift = Json(db.Ready(new OrderController()).GiftCard(""))["Cart"]["GiftCard"];
                // DeliveryCharges and the sorted denomination amounts are joined with spaces,
                // giving "4.95 25 50".
                Assert.Equal("4.95 25 50", gift["DeliveryCharges"] + " " + string.Join(" ", gift["GiftCardDenomination"].Select(d => d["Amount"])));
            }
        }

        /// <summary>
        /// Choice 1 with approval sells and locks card 1, writes one check and loads 25. A decline
        /// changes nothing. Choice 2 with approval writes a check and loads 25 but leaves the card
        /// unsold and unlocked.
        /// </summary>
        [Theory]
        [InlineData(true, 1, "7002000000000011", "1|1|1|25")]
        [InlineData(false, 1, "7002000000000012", "0|0|0|0")]
        [InlineData(true, 2, "7002000000000013", "1|0|0|25")]
        public void GiftCardIsIssuedOrRechargedOnlyWithAnApprovedCard(bool approve, short choice, string card, string checksSoldLockedBalance)
        {
            using (var db = new TestDb())
            {
                Rows(db);
                // Each row uses its own card number, and the same number is used to read the
                // balance after the order.
                db.Execute("UPDATE GiftCards SET CardNumber = @p0 WHERE Id = 1", card);
                HpsStandIn.Approve = approve;
                var order = Guest(Shop.Order(Shop.Card()));
                order.GiftViewModel = new GiftViewModel { Amount = 25, Quantity = 1, SoldPrice = 25, CardNumber = card };
                var answer = Answer(db.Ready(new OrderController()).GiftCard(order, "", "", ChoiceId: choice).Result);
                // Contains("") always holds, so only the declined row actually checks the message
                // text.
                Assert.Contains(approve ? "" : "declined", answer.Error ?? "");
                var balance = new HeartlandGiftCardPaymentService().GetBalance(card, null, "sk").BalanceAmount;
                // Expected value format: check count, IsSold and IsLocked of card 1, then the
                // balance.
                Assert.Equal(checksSoldLockedBalance, db.Scalar("SELECT (SELECT COUNT(*) FROM Checks) || '|' || IsSold || '|' || IsLocked FROM GiftCards WHERE Id = 1") + "|" + balance);
            }
        }

        /// <summary>
        /// The amount Archer's service was sent for one call, answered by a listener on a free port.
        /// </summary>
        static string ArcherAmount(Func<ArcherGiftCardPaymentService, GiftTransactionResponse> call)
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped straight away
            // so HttpListener can take that port under a concrete prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // Answers exactly one request, with an empty JSON object. Only RawRequest, the body
            // the service sent, is inspected.
            listener.BeginGetContext(r => { var c = listener.EndGetContext(r); c.Response.OutputStream.Write(new byte[] { (byte)'{', (byte)'}' }, 0, 2); c.Response.Close(); }, null);
            // The finally block closes the listener even when the call or the JSON parse throws.
            try { return (string)JObject.Parse(call(new ArcherGiftCardPaymentService { url = url }).RawRequest)["amount"]; }
            finally { listener.Close(); }
        }

        [Fact]
        public void ArcherIsSentAmountsInCents()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture formats decimals with a comma, so any culture-dependent formatting
            // would show up here. The results are plain whole cents: 25 gives "2500", 12.5 gives
            // "1250" and 5 gives "500". The finally block restores the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("2500", ArcherAmount(s => s.Load("7002000000000021", 25, "")));
                Assert.Equal("1250", ArcherAmount(s => s.Charge("7002000000000021", "", "", 12.5m, "USD")));
                Assert.Equal("500", ArcherAmount(s => s.Transfer("7002000000000021", "7002000000000022", 5, "")));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        /// <summary>
        /// With true, the issue product is missing and the order gets 404. With false, a guest
        /// order without guest details gets 400. In both cases card 1 must end up neither locked
        /// nor sold.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LockedGiftCardsAreReleasedWhenTheOrderFails(bool noIssueProduct)
        {
            using (var db = new TestDb())
            {
                Rows(db);
                if (noIssueProduct)
                    db.Execute("DELETE FROM Products WHERE plu = 5001");
                // without guest details a guest's order fails
                var order = noIssueProduct ? Guest(Shop.Order(Shop.Card())) : Shop.Order(Shop.Card());
                order.GiftViewModel = new GiftViewModel { Amount = 25, Quantity = 1, SoldPrice = 25 };
                Assert.Equal(noIssueProduct ? 404 : 400, Answer(db.Ready(new OrderController()).GiftCard(order, "", "").Result).StatusCode);
                // The expected "0|0" means IsLocked and IsSold are both clear after the failure.
                Assert.Equal("0|0", db.Scalar("SELECT IsLocked || '|' || IsSold FROM GiftCards WHERE Id = 1"));
            }
        }

        [Fact]
        public void MerchPageListsTheEventsItems()
        {
            using (var db = new TestDb())
            {
                Rows(db);
                // Turns CVV off at Seed.StoreId, while the caller below is signed in at the master
                // store.
                db.Execute("UPDATE Stores SET RequireCVV = 0 WHERE id = @p0", Seed.StoreId);
                var cart = Json(db.Ready(new OrderController(), Seed.UserInfo(storeId: Seed.MasterStoreId)).Merch("fair"))["Cart"];
                var merch = cart["Merch"];
                // Shirts 6001 and 6002 appear as one item with the first PLU and price and the
                // sizes "M,L". The Cap has no sizes, so it shows an empty list. EventDates[1]
                // holds the event day as MM/dd/yyyy.
                Assert.Equal("Shirt 6001 20 M,L; Cap 6003 15 ; 07/04/2026", string.Join("; ", merch["MerchItems"].Select(i => i["Description"] + " " + i["Plu"] + " " + i["Price"] + " " + string.Join(",", i["SizeSelection"].Select(s => s["Text"])))) + "; " + merch["EventDates"][1]["Text"]);
                // the gift-card store's card settings, not those of the caller's store
                Assert.False((bool)cart["Payments"][0]["IsCVV"]);
            }
        }

        /// <summary>
        /// The order posts Price 1 for two shirts, but an approved order records 40 = 2 × 20, the
        /// stored price of 6001. A decline writes no check, so MAX is NULL and IFNULL turns it into
        /// ''.
        /// </summary>
        [Theory]
        [InlineData(false, "declined", "0|")]
        [InlineData(true, "", "1|40")]
        public void MerchOrderIsChargedTheStoredPricesOnlyWithAnApprovedCard(bool approve, string error, string checksAmount)
        {
            using (var db = new TestDb())
            {
                Rows(db);
                HpsStandIn.Approve = approve;
                var order = Guest(Shop.Order(Shop.Card()));
                order.Merch = new BRASALIX.Models.MerchViewModel { EventId = 1, EventDate = "07/04/2026", MerchItems = new List<BRASALIX.Models.MerchItem> { new BRASALIX.Models.MerchItem { Plu = 6001, Qty = 2, Price = 1 } } };
                Assert.Contains(error, Answer(db.Ready(new OrderController()).Merch(order, "", "").Result).Error ?? "");
                Assert.Equal(checksAmount, db.Scalar("SELECT COUNT(*) || '|' || IFNULL(MAX(Amount), '') FROM Checks"));
            }
        }

        [Fact]
        public void MerchPriceIsTheGiftCardStoresPrice()
        {
            using (var db = new TestDb())
            {
                Rows(db);
                // Called without db.Ready or a signed-in store, yet it returns 22, the price of
                // 6002 in Rows.
                Assert.Equal("22", Answer(new OrderController().GetMerchPriceByPluStore("6002")).Data);
            }
        }

        [Fact]
        public void EventTimesAreQuarterHoursOfTheEventDay()
        {
            using (var db = new TestDb())
            {
                Rows(db);
                // The list begins with an entry whose id is empty, printed here as an empty
                // string. It is followed by 10:00 through 10:45 in 15-minute steps, with no 11:00
                // entry.
                var times = (List<ShoppingCartController.ServiceTimeItem>)Answer(new OrderController().EventTimes(new DateTime(2026, 7, 4), 1)).Data;
                Assert.Equal(",10:00 AM,10:15 AM,10:30 AM,10:45 AM", string.Join(",", times.Select(t => t.id == "" ? "" : t.text)));
            }
        }
    }
}
