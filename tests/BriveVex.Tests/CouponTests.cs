/*
 * Exercises the coupon paths of ShoppingCartController against a fresh TestDb seeded by Menu.Seed:
 * applying a coupon by id or by code, removing it, refusal messages, coupon, campaign and history
 * lookups, validator rules, auto-order child coupons and required PLUs. Each test opens its own
 * TestDb in a using block, so rows written by one test do not reach another. Every step goes
 * through Menu.Call or Menu.Cart with a new controller instance. The cart still carries from step
 * to step, so each call sees what the calls before it left.
 */
using System;
using System.Linq;
using BRASALIX.Models;
using BriveVex.Controllers;
using Xunit;

namespace BriveVex.Tests
{
    public class CouponTests
    {
        [Fact]
        public void PromoCodeAppliesItsDiscountAndIsRemovedAgain()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // The cart gets plu 101 with specialty 200, a 16.00 item, as the subtotal asserted
                // after removal shows.
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(200, 101));
                // ApplyPromoCode takes a coupon id; id 1 is the TENOFF coupon, and the call's Data
                // is the SmartCoupon itself.
                Assert.Equal("TENOFF", ((SmartCoupon)Menu.Call(db, new ShoppingCartController(), c => c.ApplyPromoCode(1)).Data).promocode);
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Get());
                // -1.6 is a tenth of 16.00, and tax 1.15 is 8% of the discounted 14.40 (1.152
                // rounded), so tax is charged after the discount.
                Assert.Equal(new object[] { -1.6m, 1.15m }, new object[] { cart.Discount, cart.Tax });
                // RemoveCoupon takes the coupon's Id as a string; Single also checks that exactly
                // one coupon was on the cart.
                cart = Menu.Cart(db, new ShoppingCartController(), c => c.RemoveCoupon(cart.Coupons.Single().Id.ToString()));
                // With the coupon gone, the subtotal is back at 16 and tax returns to 8% of it,
                // 1.28.
                Assert.Equal(new object[] { 0, 16m, 1.28m }, new object[] { cart.Coupons.Count, cart.Total - cart.Tax, cart.Tax });
            }
        }

        [Fact]
        public void RemovingACouponWithCopiesKeepsTheOtherCoupons()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(200, 101));
                // FIVEOFF is redeemed first so that a second, unrelated coupon should survive the
                // removal below.
                Menu.Call(db, new ShoppingCartController(), c => c.Redeem("FIVEOFF"));
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("TENOFF"));
                var tenOff = cart.Coupons.Single(c => c.PromoCode == "TENOFF");
                // two copies, as a multi-use coupon gets them
                cart.Coupons.AddRange(new[] { tenOff.Copy(), tenOff.Copy() });
                // Any coupon left with an empty Id is given a new Guid, and ids already set are
                // kept, so the cart can be saved with distinct ids.
                cart.Coupons.ForEach(c => c.Id = c.Id == Guid.Empty ? Guid.NewGuid() : c.Id);
                // Saving stores the hand-edited coupon list, so the next controller call reads the
                // copies.
                cart.Save();
                // Only the original TENOFF id is passed, yet the assertion expects its two copies
                // to go with it while FIVEOFF stays.
                cart = Menu.Cart(db, new ShoppingCartController(), c => c.RemoveCoupon(tenOff.Id.ToString()));
                Assert.Equal(new[] { "FIVEOFF" }, cart.Coupons.Select(c => c.PromoCode));
            }
        }

        [Fact]
        public void ExpiredOrUnknownCodeIsRefusedWithItsMessage()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // The CouponExpired resource is a format string with two date arguments; the
                // assertions show the expired coupon running from 2000 to 2001.
                db.Execute("INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) VALUES (@p0, 'CouponExpired', 'Ran {0:yyyy} to {1:yyyy}')", Seed.FranchiseId);
                var refused = Menu.Call(db, new ShoppingCartController(), c => c.ApplyPromoCode(2));
                // Applying the expired coupon by id returns 404 together with the formatted
                // resource text.
                Assert.Equal(new object[] { 404, "Ran 2000 to 2001" }, new object[] { refused.StatusCode, refused.Error });
                Assert.Equal("Ran 2000 to 2001", Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("OLDDEAL")).Error);
                // For an unknown code the error is the text NoValidOfferFoundForPromoCode, for
                // which this test adds no resource row.
                Assert.Equal("NoValidOfferFoundForPromoCode", Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("NOPE")).Error);
                // None of the refused attempts left a coupon on the cart.
                Assert.Empty(Menu.Cart(db, new ShoppingCartController(), c => c.Get()).Coupons);
            }
        }

        [Fact]
        public void CouponCampaignAndHistoryAreLookedUp()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Adds campaign 7 and a history row tying the seeded user to coupon 1.
                db.Execute("INSERT INTO Campaigns (Id) VALUES (7); INSERT INTO UserCouponHistories (UserId, CouponId, CheckItemId) VALUES (@p0, 1, @p0)", Seed.UserId);
                // GetCoupon accepts either an id ("1") or a code; the lower-case "pizzapop" still
                // finds PIZZAPOP.
                Assert.Equal(new[] { "TENOFF", "PIZZAPOP" }, new[] { "1", "pizzapop" }.Select(id => ((SmartCoupon)Menu.Call(db, new ShoppingCartController(), c => c.GetCoupon(id)).Data).promocode));
                // Campaign 7 exists and returns 200; campaign 8 does not and returns 404.
                Assert.Equal(new[] { 200, 404 }, new[] { 7, 8 }.Select(id => Menu.Call(db, new ShoppingCartController(), c => c.GetCampaign(id)).StatusCode));
                // The history check is true for coupon 1, which has a history row, and false for
                // coupon 3, which has none.
                Assert.Equal(new object[] { true, false }, new[] { 1L, 3L }.Select(id => Menu.Call(db, new ShoppingCartController(), c => c.GetCouponHistory(id)).Data));
            }
        }

        /// <summary>
        /// Each row holds SQL that breaks one rule of coupon 1 (TENOFF), an optional code redeemed
        /// beforehand, and the error key expected when TENOFF is then redeemed.
        /// </summary>
        [Theory]
        [InlineData("UPDATE SmartCoupons SET sunday = 0, monday = 0, tuesday = 0, wednesday = 0, thursday = 0, friday = 0, saturday = 0 WHERE id = 1", null, "CouponNotValidForToday")]
        [InlineData("UPDATE SmartCoupons SET CARRYO = 0 WHERE id = 1", null, "CouponNotValidForOrderType")]
        [InlineData("UPDATE SmartCoupons SET coupon_start_date = '2099-01-01' WHERE id = 1", null, "CouponNotAvailableYet")]
        [InlineData("UPDATE SmartCoupons SET limit_one_per_customer = 1 WHERE id = 1; INSERT INTO UserCouponHistories (UserId, CouponId, CheckItemId) VALUES (@p0, 1, @p0)", null, "CouponOrderLimitOnePerCustomer")]
        [InlineData("UPDATE Stores SET MaxCoupons = 1", "FIVEOFF", "MaxCouponMessage")]
        [InlineData("UPDATE Stores SET MaxCoupons = 5", "TENOFF", "CouponOrderHasThisOffer")]
        [InlineData("UPDATE SmartCoupons SET allowed_with_other_offer = 0 WHERE id = 1", "FIVEOFF", "CouponOrderHasOtherOffers")]
        public void ValidatorRefusesACouponOutsideItsRules(string rule, string earlier, string error)
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                db.Execute(rule, Seed.UserId);
                if (earlier != null)
                    Menu.Call(db, new ShoppingCartController(), c => c.Redeem(earlier));
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("TENOFF"), "token");
                // A refused TENOFF adds nothing, so the cart holds one coupon only when an earlier
                // code was redeemed. In the MaxCoupons = 5 row, that one coupon is the earlier
                // TENOFF itself.
                Assert.Equal(new object[] { error, earlier == null ? 0 : 1 }, new object[] { cart.Error, cart.Coupons.Count });
            }
        }

        [Fact]
        public void AutoOrderChildCouponAddsItsDefaultSpecialty()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Adds FREEPIE as an AutoOrder child of coupon 1, with default_items '101-200'.
                db.Execute("INSERT INTO SmartCoupons (storeId, plu, active_on, created_on, coupon_type_id, promocode, coupon_start_date, coupon_end_date, coupon_price, percentage, available_online, DELVRY, CARRYO, DINEIN, sunday, monday, tuesday, wednesday, thursday, friday, saturday, allowed_with_other_offer, ParentCouponId, AutoOrder, default_items)"
                    + " VALUES (@p0, 9005, '2000-01-01', '2000-01-01', 11, 'FREEPIE', '2000-01-01', '2099-01-01', 0, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, '101-200')", Seed.StoreId);
                // The cart starts with plu 500 only.
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(0, 500));
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("TENOFF"));
                // Redeeming the parent TENOFF adds the child's default item (plu 101, specialty
                // 200) ahead of the existing plu 500 line.
                Assert.Equal(new[] { "101:200", "500:0" }, cart.Items.Select(i => i.Plu + ":" + i.SPPlu));
            }
        }

        [Fact]
        public void RequiredPlusGateTheDiscount()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(0, 500));
                // With only plu 500 in the cart, PIZZAPOP is accepted but carries no discount and
                // one hint asking for another item.
                var coupon = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("PIZZAPOP")).Coupons.Single();
                Assert.Equal(new object[] { null, "AddItemToQualifyForCoupon" }, new object[] { coupon.Discount, coupon.Hints.Single() });
                // with the Large pizza: 16.00 + 2.99 for 13.99
                Assert.Equal(-5m, Menu.Cart(db, new ShoppingCartController(), c => c.AddSpecialty(200, 101)).Discount);
            }
        }
    }
}
