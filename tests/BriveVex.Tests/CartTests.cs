/*
 * Tests of the shopping cart controller over the menu that Menu.Seed builds. Menu.Call creates a
 * new controller in a new request for every action, so anything a later call sees must have been
 * stored between requests rather than held in a controller. The tests cover specialties and plain
 * items with their tax, up-sell ranges, table numbers, single-use promo codes, calories by
 * franchise, and the pickup time lists and time choice built from the hours that Menu.Hours sets.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;
using BRASALIX.Models;
using BriveVex.Controllers;
using BriveVex.Controllers.Base;
using BriveVex.Models;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    /// <summary>
    /// The menu of the cart jobs, at the master store: Medium and Large cheese pizzas, the specialty
    /// Pepperoni Lovers (Large) with its pepperoni, mushrooms, a 2L cola and garlic knots (one in each
    /// UpSell group); carry-out taxed 8% (and 2% more on the cola). The store's coupons: 1 TENOFF
    /// 10% off, 2 OLDDEAL expired, 3 PIZZAPOP a Large pizza and a 2L for 13.99, 4 FIVEOFF 5% off.
    /// </summary>
    internal static class Menu
    {
        /// <summary>
        /// Builds the whole menu in one batch after the franchise seed. Products, prices, product
        /// taxes and StoreGlobals go to the master store; tax rates and coupons go to the store
        /// itself. Every product's taxRate1 flag is 1, and its taxRate2 flag (column1 = 500) is
        /// true only for the cola, which is how the cola alone pays the extra 2%. Coupons get PLUs
        /// 9001 to 9004 and, in a fresh table, ids 1 to 4 in insert order. The UPDATE relies on
        /// that order to turn id 3 into a deal that needs one 101 and one 500. Each resource's
        /// value equals its key, so messages can be compared with their keys.
        /// </summary>
        internal static void Seed(TestDb db)
        {
            Tests.Seed.Franchise(db);
            db.Execute("UPDATE StoreOrderTypeHours SET TaxRate = '1,2'; INSERT INTO StoreGlobals (storeId) VALUES (@p0);"
                + " INSERT INTO TaxRates (storeId, active_on, created_on, OrderTypeId, taxRate1, taxRate2) VALUES (@p1, '2000-01-01', '2000-01-01', 2, 0.08, 0.02);"
                + " INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, prodType, SubCategory, Size, tags, SubItemPriceLevel, nobuilder) SELECT @p0, column1, '2000-01-01', '2000-01-01', 1, 1, column2, column3, column4, column5, column6, column7, column8, column9 FROM (VALUES"
                + " (100, 'Cheese Pizza', 'Pizza', 'P', 'Hand Tossed', 'Medium-12\"', 'Categories:Pizza,SP', 1, 0), (101, 'Cheese Pizza', 'Pizza', 'P', 'Hand Tossed', 'Large-14\"', 'Categories:Pizza,SP|UpSell:1,1', 2, 0),"
                + " (200, 'Pepperoni Lovers', 'Pizza', 'SP', NULL, 'Large-14\"', 'Categories:Pizza,Specialty|SubPlus:300', 0, 0), (300, 'Pepperoni', 'Pizza', NULL, NULL, NULL, 'Categories:Pizza,Meat', 0, 0), (301, 'Mushrooms', 'Pizza', NULL, NULL, NULL, 'Categories:Pizza,Veggie', 0, 0),"
                + " (500, 'Cola 2L', 'Beverage', NULL, 'Cola', '2L', 'Categories:Beverage,Fountain|UpSell:2,1', 0, 1), (600, 'Garlic Knots', 'Appetizer', NULL, 'Knots', NULL, 'Categories:Appetizer|UpSell:3,1', 0, 1));"
                + " INSERT INTO ProductPrices (storeId, plu, active_on, created_on, active, priceLevel, price) SELECT @p0, column1, '2000-01-01', '2000-01-01', 1, column2, column3 FROM (VALUES"
                + " (100, 1, 10), (101, 1, 12), (200, 1, 3), (200, 2, 4), (300, 1, 1), (300, 2, 1.5), (301, 1, 0.75), (301, 2, 1), (500, 1, 2.99), (600, 1, 4.99));"
                + " INSERT INTO ProductTaxes (storeId, plu, active_on, created_on, taxRate1, taxRate2) SELECT @p0, column1, '2000-01-01', '2000-01-01', 1, column1 = 500 FROM (VALUES (100), (101), (200), (300), (301), (500), (600), (9001), (9003));"
                + " INSERT INTO SmartCoupons (storeId, plu, active_on, created_on, coupon_type_id, promocode, coupon_start_date, coupon_end_date, coupon_price, percentage, available_online, DELVRY, CARRYO, DINEIN, sunday, monday, tuesday, wednesday, thursday, friday, saturday, allowed_with_other_offer)"
                + " SELECT @p1, 9000 + column1, '2000-01-01', '2000-01-01', 1, column2, '2000-01-01', column3, column4, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 FROM (VALUES (1, 'TENOFF', '2099-01-01', 10), (2, 'OLDDEAL', '2001-01-01', 10), (3, 'PIZZAPOP', '2099-01-01', 13.99), (4, 'FIVEOFF', '2099-01-01', 5));"
                + " UPDATE SmartCoupons SET coupon_type_id = 4, percentage = 0, default_items = '101|500', required_plu_list1 = '101', required_plu_list1_qty = 1, required_plu_list2 = '500', required_plu_list2_qty = 1, use_dealbuilder = 1 WHERE id = 3;"
                + " INSERT INTO FranchiseTabs (FranchiseId, Category, Tab1, Tab1Title) VALUES (@p2, 'Pizza', 'Meat|CB|Meats;Veggie|CB|Veggies', 'Toppings');"
                + " INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) SELECT @p2, column1, column1 FROM (VALUES ('NoValidOfferFoundForPromoCode'), ('CouponNotAvailableYet'), ('CouponNotValidForToday'), ('CouponNotValidForOrderType'),"
                + " ('MaxCouponMessage'), ('CouponOrderLimitOnePerCustomer'), ('CouponOrderHasThisOffer'), ('CouponOrderHasOtherOffers'), ('AddItemToQualifyForCoupon'), ('CouponNotFound'));",
                Tests.Seed.MasterStoreId, Tests.Seed.StoreId, Tests.Seed.FranchiseId);
        }

        /// <summary>
        /// Runs one action of a new controller in a new request, after the resources filter.
        /// </summary>
        internal static HttpResponseModel Call<T>(TestDb db, T controller, Func<T, IHttpActionResult> action, string token = null) where T : BaseApiController
        {
            // Uses order type 2 and an optional token as the user's info, then lets Answer unwrap
            // the action's result into status code, data and error.
            return Answer(action(db.Ready(controller, Tests.Seed.UserInfo(2, token))));
        }

        internal static ShoppingCart Cart<T>(TestDb db, T controller, Func<T, IHttpActionResult> action, string token = null) where T : BaseApiController
        {
            // Casts Data to ShoppingCart, so use this helper only with actions whose data is the
            // cart.
            return (ShoppingCart)Call(db, controller, action, token).Data;
        }

        /// <summary>
        /// Carry-out (and every order type) opens 10:00 to 22:00 each day; two orders fill a slot.
        /// </summary>
        internal static void Hours(TestDb db)
        {
            // Builds one UPDATE for every order-type row: SunOpen/SunClose through
            // SatOpen/SatClose are set to 10:00 and 22:00, FvOpen/FvClose cover the whole day, and
            // AllowedMaxOrders is 2.
            db.Execute("UPDATE StoreOrderTypeHours SET " + string.Join(", ", "Sun Mon Tue Wed Thu Fri Sat".Split().Select(d => d + "Open = '10:00:00', " + d + "Close = '22:00:00'")) + ", FvOpen = '00:00:00', FvClose = '23:59:00', AllowedMaxOrders = 2");
        }
    }

    public class CartTests
    {
        [Fact]
        public void SpecialtyIsAddedTaxedKeptBetweenRequestsAndRemoved()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Specialty 200 goes on the Large cheese pizza, and in a separate request the cola
                // is added with no specialty (0). Each add runs in its own request.
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(200, 101));
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(0, 500));
                // The 16.00 is 12 for PLU 101 plus 4, the specialty's price at level 2, which is
                // 101's SubItemPriceLevel. Tax is 16 × 0.08 = 1.28 plus 2.99 × 0.10 = 0.299, which
                // rounds to 1.58.
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Get());
                // 16.00 at 8% and 2.99 at 8% + 2%
                Assert.Equal(new object[] { 18.99m, 1.58m }, new object[] { cart.SubTotal, cart.Tax });
                // Removing the pizza line by its Id leaves only the cola, and a fresh request
                // reads that back.
                Menu.Call(db, new ShoppingCartController(), c => c.Remove(cart.Items.Single(i => i.Plu == 101).Id.Value));
                Assert.Equal(500, Menu.Cart(db, new ShoppingCartController(), c => c.Get()).Items.Single().Plu);
            }
        }

        [Fact]
        public void UpSellGroupsComeFromTheProductsUpSell()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Adds the specialty to up-sell group 3 through a second tag, and adds a Medium
                // Pepperoni Lovers (PLU 201) with no UpSell tag, which must not appear in any
                // range.
                db.Execute("UPDATE Products SET tags = tags || '|UpSell:3,2' WHERE plu = 200");
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, prodType, Size, tags) VALUES (@p0, 201, '2000-01-01', '2000-01-01', 1, 1, 'Pepperoni Lovers', 'Pizza', 'SP', 'Medium-12\"', 'Categories:Pizza,Specialty')", Tests.Seed.MasterStoreId);
                var model = (UpSellViewModel)Menu.Call(db, new ShoppingCartController(), c => c.UpSell()).Data;
                // Range 1 holds the Large cheese pizza, range 2 the cola, and range 3 the knots
                // followed by the specialty. The specialty is listed under its base PLU 101 and
                // carries SPPlu 200.
                Assert.Equal(new[] { 101, 500, 600, 101 }, new[] { model.Range1, model.Range2, model.Range3 }.SelectMany(r => r).Select(i => ((OrderItemViewModel)i).Plu));
                Assert.Equal(200, ((OrderItemViewModel)model.Range3[1]).SPPlu);
            }
        }

        [Fact]
        public void TableIsKeptAndEmptyCartDropsTheCartAndRedeemsItsSingleUseCode()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Adds table 5 and a single-use code ONCE1 tied to the promo code TENOFF.
                db.Execute("INSERT INTO StoreTables (StoreId, TableNumber, ShortName) VALUES (@p0, '5', 'T5'); INSERT INTO OneTimeUsePromoCodes (StoreId, PromoCode, SingleUseCode) VALUES (@p0, 'TENOFF', 'ONCE1')", Seed.StoreId);
                Menu.Call(db, new ShoppingCartController(), c => c.AddSpecialty(200, 101));
                Menu.Call(db, new ShoppingCartController(), c => c.Table("5"));
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("ONCE1"));
                // Both the table number and the redeemed single-use code are present in the cart
                // that Redeem returns.
                Assert.Equal("5 ONCE1", cart.TableNumber + " " + cart.Coupons.Single().SingleUseCode);
                Assert.Equal(200, Menu.Call(db, new ShoppingCartController(), c => c.EmptyCart()).StatusCode);
                // After EmptyCart no cart row remains, and the single-use code is marked redeemed
                // (1) and tied to the seeded user.
                Assert.Equal("0|1|" + Seed.UserId, db.Scalar("SELECT (SELECT COUNT(*) FROM Carts) || '|' || IsRedeem || '|' || CustomerId FROM OneTimeUsePromoCodes"));
            }
        }

        [Fact]
        public void DineInChecksOutOnlyAtATable()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Under order type 4 the cart cannot check out until it has a table number;
                // setting one on the in-memory cart is enough.
                db.Ready(new ShoppingCartController(), Seed.UserInfo(4)).AddSpecialty(200, 101);
                var cart = (ShoppingCart)Answer(db.Ready(new ShoppingCartController(), Seed.UserInfo(4)).Get()).Data;
                Assert.False(new CartViewModel(cart, null).CanCheckOut);
                cart.TableNumber = "5";
                Assert.True(new CartViewModel(cart, null).CanCheckOut);
            }
        }

        [Fact]
        public void LineIsTaxedWithoutAnOrderTypeAndNamedWithOneHalf()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                db.Execute("INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) VALUES (@p0, 'BuildYourOwn', 'Build Your Own')", Seed.FranchiseId);
                // Ready is called only to set up the request; the controller itself is never used.
                db.Ready(new ShoppingCartController());
                AppSettings.MasterStoreID = Seed.MasterStoreId;
                var item = new CartItem(100);
                // With no order type chosen, the line still gets 8% as TaxRate1, the rate seeded
                // for order type 2.
                item.SetStore(Seed.StoreId, true);
                Assert.Equal(0.08m, item.TaxRate1);
                // PLU 817 holds the specialty as a half. The whole line's name is expected to join
                // the product name, the half's specialty name and the BuildYourOwn resource, with
                // a slash before the last.
                var half = new CartItem(817) { Items = { new CartItem(200, 200) { Product = new Product { name = "Pepperoni Lovers" } } } };
                Assert.Equal("Pizza Pepperoni Lovers/Build Your Own", new CartItem(101) { Product = new Product { name = "Pizza" }, Items = { half } }.Name);
            }
        }

        [Fact]
        public void CaloriesAreTheStoresFranchises()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                var other = Guid.NewGuid();
                Seed.Store(db, other, "900", "Elsewhere", 41.0, -74.0);
                // The second store is moved to a new franchise, while the calorie row belongs to
                // the seeded franchise. So the seeded store lists one entry and the other store
                // none.
                db.Execute("INSERT INTO Franchises (id, brandname, Active) VALUES (@p0, 'Other', 1); UPDATE Stores SET FranchiseId = @p0 WHERE id = @p1; INSERT INTO ProductCalories (FranchiseId, PosUPC, CalorieTag) VALUES (@p2, 'CP', 'Pizza|Hand Tossed|Large|280|560')", Guid.NewGuid(), other, Seed.FranchiseId);
                Assert.Equal(new[] { 1, 0 }, new[] { Seed.StoreId, other }.Select(s => ProductCalorieModel.GetAllCalories(s).Count));
            }
        }

        [Fact]
        public void TimesFollowTheHoursLeaveOutFullSlotsAndNameClosedDays()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                Menu.Hours(db);
                // Tomorrow is used so that every slot lies in the future. The two checks at 12:00
                // fill that slot, since Hours allows two orders per slot, and the day after is
                // marked closed for order type 2.
                var day = DateTime.Today.AddDays(1);
                db.Execute("INSERT INTO Checks (StoreId, CustomerId, OrderTypeId, StartTime, NeededTime) VALUES (@p0, @p1, 2, @p2, @p2), (@p0, @p1, 2, @p2, @p2);"
                    + " INSERT INTO StoreSpecialHours (storeId, Date, OrderTypeId, Closed) VALUES (@p0, @p3, 2, 1)", Seed.StoreId, Guid.NewGuid(), day.AddHours(12), day.AddDays(1));
                var times = ((SelectList)Menu.Call(db, new ShoppingCartController(), c => c.Times(day)).Data).Select(t => Convert.ToDateTime(t.Value).TimeOfDay).ToList();
                // Slots run every 15 minutes from 10:15 to 22:00, which is 48 times; leaving out
                // the full 12:00 slot gives 47.
                Assert.Equal(new object[] { 10.25, 22.0, 47 }, new object[] { times.First().TotalHours, times.Last().TotalHours, times.Count });
                Assert.DoesNotContain(TimeSpan.FromHours(12), times);
                var closed = (SelectList)Menu.Call(db, new ShoppingCartController(), c => c.Times(day.AddDays(1))).Data;
                // A closed day yields a single entry whose text names the date.
                Assert.Equal("Closed " + day.AddDays(1).ToShortDateString(), closed.Single().Text);
            }
        }

        [Fact]
        public void ChosenTimeIsKeptAndBlockedOrClosedTimesAreRefused()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                Menu.Hours(db);
                var day = DateTime.Today.AddDays(1);
                // Blocks 13:00 to 13:15 for order type 2.
                db.Execute("INSERT INTO StoreTimeSlotValues (StoreId, OrderTypeId, BlockSlotTime, BlockSlotTimeEnd, BlockSlotTimeMinutes) VALUES (@p0, 2, @p1, @p2, 15)", Seed.StoreId, day.AddHours(13), day.AddHours(13.25));
                // Each chosen time is sent in its own request and its error checked: 12:30 is
                // accepted, 13:06 falls in the blocked slot, and 8:00 is before opening.
                foreach (var t in new[] { Tuple.Create(12.5, (string)null), Tuple.Create(13.1, "ServiceTimeSlotIsFull"), Tuple.Create(8.0, "StoreClosed") })
                    Assert.Equal(t.Item2, ((Tuple<ShoppingCartController.DatetimeList, ShoppingCart>)Menu.Call(db, new ShoppingCartController(), c => c.ServiceTime(1, null, day.AddHours(t.Item1).ToString())).Data).Item1.Error);
                var model = (Tuple<ShoppingCartController.DatetimeList, ShoppingCart>)Menu.Call(db, new ShoppingCartController(), c => c.ServiceTime()).Data;
                // The accepted 12:30 stays as the intended time; the refused choices sent after it
                // did not replace it.
                Assert.Equal(day.AddHours(12.5), model.Item2.IntendedServiceTime);
                // the chosen day's times start at opening plus the service time
                Assert.Equal(TimeSpan.FromHours(10.25), Convert.ToDateTime(((SelectList)model.Item1.TimeLIst).First().Value).TimeOfDay);
            }
        }
    }
}
