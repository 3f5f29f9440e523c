/*
 * Drives DealBuilderController through deal 3 in order: Get loads the deal and its slots,
 * changeSpecialty picks a slot's product and specialty, UpdateDealItem returns that slot's
 * builder, SaveDealitemAndReturn stores it back, and PostDeal adds the deal to the cart. Later
 * controller calls read what earlier calls stored, so the order of the calls matters. The other
 * tests rewrite coupon 3's default_items or required_plu_list1 to show how those strings shape the
 * slots.
 */
using System.Linq;
using BriveVex.Controllers;
using BriveVex.Models;
using Xunit;

namespace BriveVex.Tests
{
    public class DealTests
    {
        [Fact]
        public void DealIsBuiltSlotBySlotAndAddedAtItsPrice()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // The deal has two slots, with base plus 101 and 500.
                var deal = (DealBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.Get(3)).Data;
                Assert.Equal(new[] { 101, 500 }, deal.Items.Select(i => i.BasePlu));
                // Gives slot 1, plu 101, specialty 200.
                Menu.Call(db, new DealBuilderController(), c => c.changeSpecialty("Pizza", 101, 200, 1));
                var slot = (OrderBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.UpdateDealItem(3, 1, null)).Data;
                // Turns the slot's single veggie topping on for the whole pizza before saving.
                slot.VeggieToppings.Single().Inst = ToppingInstruction.Whole;
                deal = (DealBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.SaveDealitemAndReturn(slot, true)).Data;
                // The saved first slot keeps specialty 200 and carries the chosen topping as its
                // one child item, plu 301.
                Assert.Equal(new[] { 200, 301 }, new[] { deal.OrderItems[0].SPPlu, deal.OrderItems[0].Items.Single().Plu });
                Menu.Call(db, new DealBuilderController(), c => c.PostDeal(null));
                // Redeeming PIZZAPOP with DealId 3 prices the posted deal in the cart.
                var cart = Menu.Cart(db, new ShoppingCartController(), c => c.Redeem("PIZZAPOP", DealId: 3));
                // 17.00 + 2.99 for 13.99; the discount is taxed back at 8%
                Assert.Equal(new object[] { 19.99m, -6m, 1.18m }, new object[] { cart.SubTotal, cart.Discount, cart.Tax });
            }
        }

        [Fact]
        public void SavedSlotKeepsItsSpecialtySelected()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Two slots separated by '|': plu 101 with specialty 200, and plu 500.
                db.Execute("UPDATE SmartCoupons SET default_items = '101-200|500' WHERE id = 3");
                Menu.Call(db, new DealBuilderController(), c => c.Get(3));
                var slot = (OrderBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.UpdateDealItem(3, 1, null)).Data;
                var deal = (DealBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.SaveDealitemAndReturn(slot, true)).Data;
                // After saving, specialty 200 is still the selected option of the first slot.
                Assert.Equal("200", deal.Items[0].SpecialtySelection.Single(s => s.Selected).Value);
            }
        }

        [Fact]
        public void SlotTakesARequiredPizzaOutsideItsCrustChoices()
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                // Adds plu 100 to the required list, although it is not among the slot's crust
                // choices.
                db.Execute("UPDATE SmartCoupons SET required_plu_list1 = '100,101' WHERE id = 3");
                Menu.Call(db, new DealBuilderController(), c => c.Get(3));
                // Choosing plu 100 with no specialty is accepted with status 200.
                Assert.Equal(200, Menu.Call(db, new DealBuilderController(), c => c.changeSpecialty("Pizza", 100, 0, 1)).StatusCode);
                var slot = (OrderBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.UpdateDealItem(3, 1, null)).Data;
                var deal = (DealBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.SaveDealitemAndReturn(slot, true)).Data;
                Assert.Equal(100, deal.OrderItems[0].Plu);
            }
        }

        [Theory]
        [InlineData("101-300:301")]
        [InlineData("999|101-300:301")]
        public void SlotWithChildPlusIsRead(string defaultItems)
        {
            using (var db = new TestDb())
            {
                Menu.Seed(db);
                db.Execute("UPDATE SmartCoupons SET default_items = @p0 WHERE id = 3", defaultItems);
                var deal = (DealBuilderViewModel)Menu.Call(db, new DealBuilderController(), c => c.Get(3)).Data;
                // Both strings yield a single slot with children 300 and 301, so the 999 entry in
                // the second one adds no slot.
                Assert.Equal(new[] { 300, 301 }, deal.Items.Single().ChildItems);
            }
        }
    }
}
