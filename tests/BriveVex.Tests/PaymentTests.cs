/*
 * Checks out carts through Shop against a fresh TestDb, then asserts the answer's status or error,
 * the CheckMedias rows written and the gift card balances left. Each test first builds the seed
 * rows and the cart, then adds payments. Gift loads 30 onto a card before returning its Payment,
 * so every expected balance is 30 minus what was charged. The approval flags on HpsStandIn and
 * DSICLientX are static, so the constructor and Dispose set them around each test. The Payments
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System;
using BriveVex.Models;
using BRASALIX.Models;
using BRASALIX.Utility.Payment;
using DSICLIENTXLib;
using SecureSubmit;
using Xunit;

namespace BriveVex.Tests
{
    /// <summary>
    /// Orders paid through the Heartland (and one through the Mercury) stand-ins, switched to approve; each test uses its own
    /// gift card number, whose balance the stand-in keeps in memory.
    /// </summary>
    [Collection("Payments")]
    public class PaymentTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with HpsStandIn
        /// approving; a test that needs a decline switches it off itself.
        /// </summary>
        public PaymentTests() { HpsStandIn.Approve = true; }
        /// <summary>
        /// Both flags are reset so that a decline, or a DSICLientX approval set by one test, does
        /// not carry into the next test.
        /// </summary>
        public void Dispose() { HpsStandIn.Approve = DSICLientX.Approve = false; }

        static Payment Gift(string card, decimal amount = 0)
        {
            // The load runs before the Payment is built, so each gift card a test names holds 30
            // before any charge; a charge of 10 leaves 20.
            new HeartlandGiftCardPaymentService().Load(card, 30, "sk");
            return new Payment { PaymentType = PaymentTypes.GiftCard, CardNo = card, Amount = amount };
        }

        static decimal Balance(string card)
        {
            return new HeartlandGiftCardPaymentService().GetBalance(card, null, "sk").BalanceAmount;
        }

        static object Medias(TestDb db)
        {
            // Renders each CheckMedias row as MediaId:Amount:ServiceFee in MediaId order,
            // separated by spaces, with a null fee as empty text. For example, a gift row of 10
            // and a card row of 15 with fee 0 give "2:10: 7:15:0".
            return db.Scalar("SELECT group_concat(MediaId || ':' || Amount || ':' || ifnull(ServiceFee, ''), ' ') FROM (SELECT * FROM CheckMedias ORDER BY MediaId)");
        }

        [Fact]
        public void CardAndGiftCardCompleteAnOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                Assert.Equal(200, Shop.CheckOut(db, Shop.Order(Gift("7001000000000001", 10), Shop.Card(15))).StatusCode);
                Assert.Equal("2:10: 7:15:0", Medias(db));
                // The 30 loaded by Gift minus the 10 charged.
                Assert.Equal(20m, Balance("7001000000000001"));
            }
        }

        [Fact]
        public void MercuryCardCompletesAnOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                // Registers a processor whose ProcessorTypeName is the Mercury class and makes it
                // the store's online credit processor with merchant id 4321.
                db.Execute("INSERT INTO PaymentProcessors (id, Name, ProcessorTypeName, IsHosted) VALUES (1, 'Mercury', 'BRASALIX.Utility.Payment.Mercury', 0); UPDATE Stores SET OnlineCreditProcessorId = 1, OnlineCreditMerchantId = '4321'");
                Shop.Cart(db);
                // Set after the rows are in place so that DSICLientX approves; Dispose switches it
                // off again.
                DSICLientX.Approve = true;
                var card = Shop.Card();
                card.CCV = "123";
                Assert.Equal(200, Shop.CheckOut(db, Shop.Order(card)).StatusCode);
                Assert.Equal("7:25:4-1111", db.Scalar("SELECT MediaId || ':' || Amount || ':' || AcctLastFourDigit FROM CheckMedias WHERE RecordNo LIKE 'R%'"));
            }
        }

        [Fact]
        public void MercuryVoidsASaleWithoutItsRecordData()
        {
            DSICLientX.Approve = true;
            var mercury = new Mercury();
            // No database is needed because the Mercury object is driven directly. The void passes
            // only the pre-auth's RecordNo and the amount, and must come back without an Error.
            var auth = mercury.CreditCardPreAuth("1", "4111111111111111", "123", "1230", 25, null, null);
            Assert.Null(mercury.CreditCardVoidSale(auth.RecordNo, 25).Error);
        }

        [Fact]
        public void SplitPaymentsOnOneCardAreChargedOnce()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                // Two card payments of 10 and 15 are expected to end up as a single CheckMedias
                // row of 25.
                Shop.CheckOut(db, Shop.Order(Shop.Card(10), Shop.Card(15)));
                Assert.Equal("7:25:0", Medias(db));
            }
        }

        [Fact]
        public void TwoGiftCardsEachRecordTheirOwnCharge()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                Assert.Equal(200, Shop.CheckOut(db, Shop.Order(Gift("7001000000000005", 10), Gift("7001000000000006", 15))).StatusCode);
                // The rows are ordered by Amount, and each gift card's charge appears under its
                // own last four digits.
                Assert.Equal("2:10:0005 2:15:0006", db.Scalar("SELECT group_concat(MediaId || ':' || Amount || ':' || AcctLastFourDigit, ' ') FROM (SELECT * FROM CheckMedias ORDER BY Amount)"));
                // Each card started at 30, so 30 − 10 = 20 and 30 − 15 = 15.
                Assert.Equal(new[] { 20m, 15m }, new[] { Balance("7001000000000005"), Balance("7001000000000006") });
            }
        }

        [Fact]
        public void GiftCardBoughtWithFoodCompletesAnOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Product(db, 5001, "_eGiftCard", 0, "Issue");
                Shop.Cart(db);
                // Adds an e-gift card sold at 25 to the seed user's carry-out cart. Together with
                // the cart's own 25, the single card row then carries 50.
                ShoppingCart.GetCart(new UserProfile { id = Seed.UserId, FranchiseId = Seed.FranchiseId, StoreDefault = Seed.StoreId, OrderTypeId = 2 }).AddToCart(new CartItem(5001) { SoldPrice = 25, Modifier = "E-Gift Card 7002000000000001" });
                Assert.Equal(200, Shop.CheckOut(db, Shop.Order(Shop.Card())).StatusCode);
                Assert.Equal("7:50:0", Medias(db));
            }
        }

        [Fact]
        public void PaymentThatThrowsStoresNoOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                var card = Shop.Card();
                // With SelectedCardNo set, the checkout answers "General Error" and must leave no
                // Checks row behind.
                card.SelectedCardNo = "1";
                Assert.Equal("General Error", Shop.CheckOut(db, Shop.Order(card)).Error);
                Assert.Equal(0L, Shop.Count(db, "Checks"));
            }
        }

        [Fact]
        public void GiftChargeIsVoidedWhenTheCardFails()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                // The card has no zip, so its charge fails after the gift card's 10 was taken. The
                // answer must mention a reversal, and the balance must return to 30.
                var answer = Shop.CheckOut(db, Shop.Order(Gift("7001000000000002", 10), Shop.Card(15, zip: null)));
                Assert.Contains("reversed", answer.Error);
                Assert.Equal(new object[] { 0L, 30m }, new object[] { Shop.Count(db, "Checks"), Balance("7001000000000002") });
            }
        }

        [Fact]
        public void DeclinedGiftChargeStoresNoOrder()
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                Shop.Cart(db);
                // Gift runs while approval is still on, so the 30 is loaded; only the checkout
                // sees the decline.
                var gift = Gift("7001000000000003");
                HpsStandIn.Approve = false;
                Assert.Equal("Error: The card was declined.", Shop.CheckOut(db, Shop.Order(gift)).Error);
                Assert.Equal(new object[] { 0L, 30m }, new object[] { Shop.Count(db, "Checks"), Balance("7001000000000003") });
            }
        }

        [Theory]
        [InlineData(PaymentTypes.GiftCard, "2:25:", 5)]
        [InlineData(PaymentTypes.CreditCard, "7:25:2", 30)]
        public void ServiceFeeIsChargedToCardsOnly(PaymentTypes type, string medias, decimal giftBalance)
        {
            using (var db = new TestDb())
            {
                Shop.Rows(db);
                db.Execute("UPDATE Stores SET PaymentMethod = 'Clearent', CCServiceFee = 2, IsFlatFee = 1");
                Shop.Cart(db);
                // Appends the enum's number so that each theory row uses its own card and balance.
                var card = "7001000000000004" + (int)type;
                var gift = Gift(card);
                // A first card checkout made while HpsStandIn declines. The expectations allow a
                // single CheckMedias row, so this attempt must store none.
                HpsStandIn.Approve = false;
                Shop.CheckOut(db, Shop.Order(Shop.Card()));
                HpsStandIn.Approve = true;
                // In the gift case the whole 25 comes off the card, leaving 30 − 25 = 5 and a row
                // with no fee. In the card case the row records the flat fee of 2, and the gift
                // card stays at 30.
                Shop.CheckOut(db, Shop.Order(type == PaymentTypes.GiftCard ? gift : Shop.Card()));
                Assert.Equal(medias, Medias(db));
                Assert.Equal(giftBalance, Balance(card));
            }
        }
    }
}
