/*
 * Tests OrderBuilderController on the rows from Menu.Seed. Menu.Call returns an action's result
 * data, and Menu.Cart returns the cart after an action. Build opens the builder for the Pizza
 * category with specialty 200 on item 101, and several tests edit that model and post it back to
 * Index. The tests cover the builder model, sides for an item without a sub-category, price and
 * tax when adding, replacing a changed line, quantity repricing, and deal mode, where
 * DealBuilderController.Get(3) first makes coupon 3 the cart's current deal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using BriveVex.Controllers;
using BriveVex.Models;
using Xunit;

namespace BriveVex.Tests
{
    public class OrderBuilderTests
    {
        static OrderBuilderViewModel Build(TestDb db)
        {
            // Category "Pizza", specialty 200 and item 101, as the SPPlu assertion in the first
            // test confirms.
            return (OrderBuilderViewModel)Menu.Call(db, new OrderBuilderController(), c => c.Index("Pizza", 200, 101, null)).Data;
        }

        [Fact]
        public void BuilderOffersTheItemsToppingsSizesAndPrice()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // the category has no sauces to hide
                db.Execute("UPDATE Products SET tags = tags || '|HideToppings:Sauces' WHERE plu = 101");
                var model = Build(db);
                // The single meat topping defaults to Whole and the single veggie to None.
                Assert.Equal(new object[] { 200, ToppingInstruction.Whole, ToppingInstruction.None }, new object[] { model.SPPlu, model.MeatToppings.Single().Inst, model.VeggieToppings.Single().Inst });
                var sizes = (List<SelectListItem>)Menu.Call(db, new OrderBuilderController(), c => c.Sizes("Pizza", "Hand Tossed")).Data;
                var specialtySizes = (ItemSizesModel)Menu.Call(db, new OrderBuilderController(), c => c.SPSizes("Pizza,SP", "Hand Tossed", null, "Pepperoni Lovers")).Data;
                // Sizes yields 100 and 101, while SPSizes for the specialty yields only 101.
                Assert.Equal(new[] { "100", "101", "101" }, sizes.Concat(specialtySizes.SizeSelection).Select(s => s.Value));
                // The price of item 101 with specialty 200, before any toppings are added.
                Assert.Equal(16m, Menu.Call(db, new OrderBuilderController(), c => c.Prices(200, 101)).Data);
            }
        }

        [Fact]
        public void ItemWithoutSubCategoryOffersTheCategorysSides()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Flatbread 102 has no SubCategory. 400 is tagged hotdipping and lands in
                // CrustToppers, and 401 is tagged Side and lands in Sides.
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, prodType, tags) VALUES (@p0, 102, '2000-01-01', '2000-01-01', 1, 1, 'Flatbread', 'Pizza', 'P', 'Categories:Pizza'),"
                    + " (@p0, 400, '2000-01-01', '2000-01-01', 1, 1, 'Ranch Crust', 'Pizza', NULL, 'Categories:Pizza,hotdipping'), (@p0, 401, '2000-01-01', '2000-01-01', 1, 1, 'Side Salad', 'Pizza', NULL, 'Categories:Pizza,Side')", Seed.MasterStoreId);
                var model = (OrderBuilderViewModel)Menu.Call(db, new OrderBuilderController(), c => c.Index("Pizza", 102, null, null)).Data;
                Assert.Equal(new[] { 400, 401 }, new[] { model.CrustToppers.Single().Plu, model.Sides.Single().Plu });
            }
        }

        [Fact]
        public void BuiltItemIsAddedAtItsPriceAndTax()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                var model = Build(db);
                // Turning the veggie to Whole adds its charge to the price.
                model.VeggieToppings.Single().Inst = ToppingInstruction.Whole;
                var cart = Menu.Cart(db, new OrderBuilderController(), c => c.Index(model));
                // 12.00 + 4.00 specialty + 1.00 mushrooms at the Large's price level, taxed 8%
                Assert.Equal(new object[] { 17m, 1.36m }, new object[] { cart.SubTotal, cart.Tax });
            }
        }

        [Fact]
        public void ChangedItemReplacesItsLine()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                var id = Menu.Cart(db, new OrderBuilderController(), c => c.Index(Build(db))).Items.Single().Id.Value;
                // Change loads the cart line back into a builder model with the same item id, so
                // posting it replaces the line.
                var model = (OrderBuilderViewModel)Menu.Call(db, new OrderBuilderController(), c => c.Change(id)).Data;
                model.Plu = 100;
                // Items.Single() shows that the line was replaced, not added, and its subtotal is
                // now 13 for item 100.
                Assert.Equal(13m, Menu.Cart(db, new OrderBuilderController(), c => c.Index(model)).Items.Single().SubTotal);
            }
        }

        /// <summary>
        /// Item 500 with quantity 4 gives 11.96, that is 4 × 2.99. Specialty 101 with quantity 15
        /// gives 160: the quantity is capped at 10, and 10 × 16 = 160.
        /// </summary>
        [Theory]
        [InlineData(500, 0, 4, 11.96)]
        [InlineData(101, 200, 15, 160)]
        public void QuantityUpdateRepricesTheLineAndCapsSpecialtiesAtTen(int plu, int specialty, int qty, double subTotal)
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Specialty 0 adds the plain item; either way the cart starts with a single line.
                var id = Menu.Cart(db, new ShoppingCartController(), c => c.AddSpecialty(specialty, plu)).Items.Single().Id.Value;
                var cart = Menu.Cart(db, new OrderBuilderController(), c => c.UpdateQuantity(new OrderBuilderViewModel { ItemId = id, Plu = plu, Qty = qty }));
                Assert.Equal((decimal)subTotal, cart.Items.Single().SubTotal);
            }
        }

        [Fact]
        public void InDealModeTheItemFillsItsSlotAndIsAddedOnce()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                db.Execute("UPDATE SmartCoupons SET default_items = '101-200|500' WHERE id = 3");
                // Get(3) runs after default_items has been changed, so the deal it starts uses
                // those defaults.
                Menu.Call(db, new DealBuilderController(), c => c.Get(3));
                var model = Build(db);
                // DealItemId 1 targets the deal's first slot.
                model.DealItemId = 1;
                var cart = Menu.Cart(db, new OrderBuilderController(), c => c.Index(model, true));
                // Both the deal's first order item and the single cart line carry specialty 200,
                // so the item was added once.
                Assert.Equal(new[] { 200, 200 }, new[] { cart.CurrentDeal.OrderItems[0].SPPlu, cart.Items.Single().SPPlu });
                // The slot's specialty selection now marks 200 as selected.
                Assert.Equal("200", cart.CurrentDeal.Items[0].SpecialtySelection.Single(s => s.Selected).Value);
            }
        }

        [Fact]
        public void InDealModeARequiredPizzaOutsideTheSlotsCrustChoicesFillsIt()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                db.Execute("UPDATE SmartCoupons SET required_plu_list1 = '100,101' WHERE id = 3");
                Menu.Call(db, new DealBuilderController(), c => c.Get(3));
                var model = (OrderBuilderViewModel)Menu.Call(db, new OrderBuilderController(), c => c.Index("Pizza", 100, null, null)).Data;
                model.DealItemId = 1;
                // Item 100 is on required_plu_list1, so it fills the deal's first slot, as
                // OrderItems[0].Plu shows.
                Assert.Equal(100, Menu.Cart(db, new OrderBuilderController(), c => c.Index(model, true)).CurrentDeal.OrderItems[0].Plu);
            }
        }
    }
}
