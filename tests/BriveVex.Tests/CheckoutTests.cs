/*
 * Checkout, order history and saved-card tests built on Shop. Shop.Rows seeds the store,
 * processors, texts and profile. Shop.Cart writes a cart for the seeded user through ShoppingCart
 * and then starts a new request. Shop.CheckOut runs the order controller's asynchronous checkout
 * and unwraps its answer. Tests then read Checks, CheckItems, OrderHistories and Carts directly to
 * see what an order left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriveVex.Controllers;
using BriveVex.Models;
using BRASALIX.Models;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    /// <summary>
    /// Rows and calls shared by the checkout, payment and gift-card tests, which run one at a time
    /// because the gateway stand-ins' Approve switch is process-wide.
    /// </summary>
    internal static class Shop
    {
        /// <summary>
        /// Seed's store 100 with cash allowed, delivery minimum 50, hosted Heartland processors for
        /// cards (6) and gift cards (7), PLU 1001 at 12.50, the texts and media types an order
        /// needs, and a profile for Seed's user.
        /// </summary>
        public static void Rows(TestDb db)
        {
            Seed.Franchise(db);
            // Processor ids 6 and 7 must match the PaymentProcessors rows inserted below.
            db.Execute("UPDATE Stores SET OnlineCreditProcessorId = 6, OnlineGiftProcessorId = 7, HeartLandPublicKey = 'pk', HeartLandPrivateKey = 'sk', OnlineGiftLogin = 'Allow' WHERE id = @p0", Seed.StoreId);
            // Applies to every order-type row. A carry-out order of 25 still passes, while a
            // delivery order under 50 is refused.
            db.Execute("UPDATE StoreOrderTypeHours SET OnlineCreditCardOnly = 0, MinOrder = 50");
            db.Execute("INSERT INTO PaymentProcessors (id, Name, ProcessorTypeName, IsHosted) VALUES (6, 'Heartland', 'BRASALIX.Utility.Payment.HeartlandPaymentService', 1), (7, 'Heartland', 'BRASALIX.Utility.Payment.HeartlandGiftCardPaymentService', 1)");
            db.Execute("INSERT INTO PaymentProcessorResources (PaymentProcessorId, ResourceKey, ResourceValue) VALUES (6, 'CardDeclined', 'Card declined')");
            db.Execute("INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) VALUES (@p0, 'OrderConfirmationEmailSubject', 'Order at {0}'), (@p0, 'NotEnoughBalanceInCard', 'Balance {0}')", Seed.FranchiseId);
            db.Execute("INSERT INTO UserProfiles (id, FranchiseId, FirstName, LastName, Email, OrderTypeId, StoreDefault) VALUES (@p0, @p1, 'Ann', 'Lee', 'ann@example.com', 2, @p2)", Seed.UserId, Seed.FranchiseId, Seed.StoreId);
            db.Execute("INSERT INTO CheckSources (id) VALUES (3)");
            db.Execute("INSERT INTO MediaTypes (id, Name) VALUES (2, 'Gift'), (3, 'Amex'), (4, 'Diners'), (5, 'Discover'), (6, 'MC'), (7, 'Visa')");
            Product(db, 1001, "Pizza", 12.50m);
        }

        public static void Product(TestDb db, int plu, string category, decimal price, string subCategory = null, string size = null)
        {
            // Names each product "P" followed by its PLU.
            db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, SubCategory, Size) VALUES (@p0, @p1, '2020-01-01', '2020-01-01', 1, 1, 'P' || @p1, @p2, @p3, @p4)", Seed.StoreId, plu, category, subCategory, size);
            db.Execute("INSERT INTO ProductPrices (storeId, plu, active_on, created_on, active, priceLevel, price) VALUES (@p0, @p1, '2020-01-01', '2020-01-01', 1, 1, @p2)", Seed.StoreId, plu, price);
        }

        /// <summary>
        /// Puts qty of PLU 1001 in Seed's user's cart.
        /// </summary>
        public static void Cart(TestDb db, int qty = 2, int orderTypeId = 2)
        {
            // Sets the process-wide master store before the cart is built.
            AppSettings.MasterStoreID = Seed.MasterStoreId;
            // The cart is built from an in-memory profile, not from the UserProfiles row.
            // NewRequest afterwards makes later controller calls read the stored cart in a fresh
            // request.
            new ShoppingCart(new UserProfile { id = Seed.UserId, FranchiseId = Seed.FranchiseId, StoreDefault = Seed.StoreId, OrderTypeId = orderTypeId }).AddToCart(new CartItem(1001) { Qty = qty });
            db.NewRequest();
        }

        public static Payment Card(decimal amount = 0, string zip = "10001")
        {
            return new Payment { PaymentType = PaymentTypes.CreditCard, PaymentToken = "4111111111111111", CardNo = "4111111111111111", Zip = zip, Amount = amount };
        }

        public static CompleteOrderViewModel Order(params Payment[] payments)
        {
            return new CompleteOrderViewModel { Payments = payments.ToList(), Curbside = new CurbsideViewModel() };
        }

        public static HttpResponseModel CheckOut(TestDb db, CompleteOrderViewModel order, int orderTypeId = 2)
        {
            // CheckOut is asynchronous; reading Result blocks until it finishes.
            return Answer(db.Ready(new OrderController(), Seed.UserInfo(orderTypeId)).CheckOut(order).Result);
        }

        public static object Count(TestDb db, string table)
        {
            // Returns the database's integer count, which is why callers compare it with 0L.
            return db.Scalar("SELECT COUNT(*) FROM " + table);
        }
    }

    [Collection("Payments")]
    public class CheckoutTests
    {
        [Fact]
        public void CheckOutPageOffersCardGiftAndCash()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                var data = Json(db.Ready(new OrderController()).CheckOut());
                // Two of PLU 1001 at 12.50 make a total of 25.
                Assert.Equal(25m, (decimal)data["Cart"]["Total"]);
                // Payment types are compared by their text, in order; cash is offered because Rows
                // turns off OnlineCreditCardOnly.
                Assert.Equal("CreditCard,GiftCard,Cash on Pickup", string.Join(",", data["CheckOut"]["PaymentTypes"].Select(o => o["text"])));
            }
        }

        [Fact]
        public void CashCheckOutStoresTheOrderAndEmptiesTheCart()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                var answer = Shop.CheckOut(db, Shop.Order(new Payment { PaymentType = PaymentTypes.Cash }));
                Assert.Equal(200, answer.StatusCode);
                // Joins the check, its item and the history row into one string: check amount 25,
                // PLU 1001 twice, history amount 25, and no cart rows left.
                Assert.Equal("25|1001x2|25|0", db.Scalar("SELECT c.Amount || '|' || i.ProductPLU || 'x' || i.Quantity || '|' || h.Amount || '|' || (SELECT COUNT(*) FROM Carts) FROM Checks c JOIN CheckItems i ON i.CheckId = c.id JOIN OrderHistories h ON h.CustomerId = c.CustomerId"));
            }
        }

        [Fact]
        public void DeclinedCardStoresNoOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                // The error contains the text seeded as the processor's CardDeclined resource.
                Assert.Contains("declined", Shop.CheckOut(db, Shop.Order(Shop.Card())).Error);
                Assert.Equal(0L, Shop.Count(db, "Checks"));
            }
        }

        [Fact]
        public void CheckoutErrorMailComesFromTheFirstOrdersAddress()
        {
            // The TestDb is opened only for its setup; no rows are needed to build the mail.
            using (new TestDb())
                Assert.Equal("orders1@localhost", new BriveVex.Mailers.UserMailer().ExceptionEmail("dev@example.com", "Checkout", "Error").From.Address);
        }

        [Theory]
        [InlineData(0, 2, "Cart can't be empty")]
        [InlineData(1, 1, "Delivery must satisfy Min Order amount")]
        public void EmptyOrSmallCartsAreRefused(int qty, int orderTypeId, string error)
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                // With qty 0 no cart is written at all, which gives the empty-cart error. One
                // pizza at 12.50 for delivery (order type 1) is under the 50 minimum.
                if (qty > 0)
                    Shop.Cart(db, qty, orderTypeId);
                Assert.StartsWith(error, Shop.CheckOut(db, Shop.Order(new Payment { PaymentType = PaymentTypes.Cash }), orderTypeId).Error);
                Assert.Equal(0L, Shop.Count(db, "Checks"));
            }
        }

        [Fact]
        public void OrderHistoryAnswersTheCodesFixedOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                // The check is inserted with a fixed id, and OrderHistory is called without Ready.
                db.Execute("INSERT INTO Checks (id, StoreId, CustomerId, OrderTypeId, StatusId, StartTime) VALUES (73151994, @p0, @p1, 2, 1, '2026-01-01 12:00:00')", Seed.StoreId, Seed.UserId);
                Assert.Equal(73151994L, ((List<OrderViewModel>)Answer(new OrderController().OrderHistory()).Data).Single().Order.id);
            }
        }

        [Fact]
        public void ContactlessListsOfferCarColoursAndCurbPlaces()
        {
            // Builds the lists without a database.
            var lists = Json(new OrderController().BuildContactlessLists());
            // Expects 14 colours starting with Black, and 5 curb places starting with Ex Trunk.
            Assert.Equal("14 Black 5 Ex Trunk", lists["COcolorSelectList"].Count() + " " + lists["COcolorSelectList"][0]["Text"] + " " + lists["CurbLocationList"].Count() + " " + lists["CurbLocationList"][0]["Text"]);
        }

        [Theory]
        [InlineData("Discover", "discover.png")]
        [InlineData("Diner", "dinner.png")]
        public void SavedCardsAreListedAndRemoved(string cardType, string image)
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                var id = Guid.NewGuid();
                db.Execute("INSERT INTO UserPaymentTokens (id, UserId, StoreId, PaymentProcessorId, CardType, CardNumber, MultiToken) VALUES (@p0, @p1, @p2, 6, @p3, '1117', 'tok')", id, Seed.UserId, Seed.StoreId, cardType);
                var card = ((List<UserPaymentToken>)Answer(db.Ready(new OrderController()).getUserCards()).Data).Single();
                // The listing hides the stored last four digits behind six asterisks and replaces
                // the card type with its image name.
                Assert.Equal(new[] { "******1117", image }, new[] { card.CardNumber, card.CardType });
                // After RemoveCard, the next listing is empty.
                Assert.Equal(200, Answer(db.Ready(new OrderController()).RemoveCard(id)).StatusCode);
                Assert.Empty((List<UserPaymentToken>)Answer(db.Ready(new OrderController()).getUserCards()).Data);
            }
        }
    }
}
