/*
 * Checks HistoryController against the orders seeded by Orders. The controller lists the signed-in
 * user's past orders and favourites, sets and clears a favourite and the default, and refills the
 * cart from a past order. Order 3 belongs to the user but was placed at another store, and order 4
 * is at the same store but belongs to another customer; the tests use these two as the cases to
 * refuse or filter. Assertions read the returned view models or query OrderHistories and Carts
 * directly.
 */
using System;
using System.Linq;
using BRASALIX.Models;
using BriveVex.Controllers;
using BriveVex.Models;
using Web.Utility;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// A third store of the franchise. Order 3 is placed there, and the ReOrder theory passes
        /// this same id as its store string.
        /// </summary>
        static readonly Guid OtherStoreId = Guid.Parse("55555555-5555-5555-5555-555555555555");

        /// <summary>
        /// Cola (501, now 2.50) and Garlic Bread (502, now 4.00) at the store; the user's orders 1
        /// (January, 2 colas at 1.99) and 2 (February, favourite, the bread with an option 599 that
        /// is no longer sold), order 3 at another store of the franchise and order 4 of another user.
        /// </summary>
        static TestDb Orders()
        {
            var db = new TestDb();
            // Creates the franchise and three stores: master "0", Seed.StoreId "100" and the other
            // store "200".
            db.Execute("INSERT INTO Franchises (id, brandname, Active, MasterStoreId) VALUES (@p0, 'BriveVex', 1, @p1); INSERT INTO Stores (id, StoreNumber, FranchiseId, Active, OnlineActive, MaxCoupons) VALUES (@p1, '0', @p0, 1, 1, 5), (@p2, '100', @p0, 1, 1, 5), (@p3, '200', @p0, 1, 1, 5)", Seed.FranchiseId, Seed.MasterStoreId, Seed.StoreId, OtherStoreId);
            db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, tags) VALUES (@p0, 501, '2020-01-01', '2020-01-01', 1, 1, 'Cola', 'Drinks', 'Categories:Drinks'), (@p0, 502, '2020-01-01', '2020-01-01', 1, 1, 'Garlic Bread', 'Sides', 'Categories:Sides')", Seed.StoreId);
            db.Execute("INSERT INTO ProductPrices (storeId, plu, active_on, created_on, active, priceLevel, price) VALUES (@p0, 501, '2020-01-01', '2020-01-01', 1, 1, 2.50), (@p0, 502, '2020-01-01', '2020-01-01', 1, 1, 4.00)", Seed.StoreId);
            // Orders 1–3 belong to Seed.UserId, and order 4 to a fresh customer id. Only order 2
            // starts as a favourite.
            db.Execute("INSERT INTO OrderHistories (id, StoreId, CustomerId, OrderTypeId, SalesDate, IsFavorite, FavoriteName) VALUES (1, @p0, @p2, 2, '2026-01-01', NULL, NULL), (2, @p0, @p2, 2, '2026-02-01', 1, 'Usual'), (3, @p1, @p2, 2, '2026-03-01', NULL, NULL), (4, @p0, @p3, 2, '2026-04-01', NULL, NULL)", Seed.StoreId, OtherStoreId, Seed.UserId, Guid.NewGuid());
            db.Execute("INSERT INTO OrderHistoryItems (id, ProductPLU, Quantity, SoldPrice, OrderHistory_id) VALUES (@p0, 501, 2, 1.99, 1), (@p1, 502, 1, 3.50, 2), (@p2, 501, 1, 1.99, 3), (@p3, 502, 1, 3.50, 4)", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // Adds option 599 as a child of order 2's bread by copying the bread's generated id
            // into ParentItemId. No product row exists for 599.
            db.Execute("INSERT INTO OrderHistoryItems (id, ParentItemId, ProductPLU, Quantity, SoldPrice, OrderHistory_id) SELECT @p0, id, 599, 1, 0.50, 2 FROM OrderHistoryItems WHERE ProductPLU = 502 AND OrderHistory_id = 2", Guid.NewGuid());
            return db;
        }

        [Fact]
        public void HistoryListsTheUsersOrdersNewestFirstWithItemsAndFavourites()
        {
            using (var db = Orders())
            {
                var vm = (HistoryViewModel)Answer(db.Ready(new HistoryController()).Get()).Data;
                // Newest first by SalesDate: 3 (March), 2, 1. The user's order at the other store
                // is included, and the other user's order 4 is excluded.
                Assert.Equal(new long[] { 3, 2, 1 }, vm.HistoryOrders.Select(o => o.Order.id));
                var item = vm.HistoryOrders[2].OrderItems.Single();
                // SoldPrice is the stored 1.99 from the time of the order, not today's 2.50.
                Assert.Equal(new object[] { 501, 2, 1.99m }, new object[] { item.Plu, item.Qty, item.SoldPrice });
                // Order 2 holds the bread and its option, yet Items shows only 502, so the child
                // line is not listed on its own. A view model built afresh from the Order gives
                // the same result.
                Assert.Equal(new[] { 502, 502 }, new[] { vm.HistoryOrders[1].Items.Single().Plu, new OrderHistoryViewModel(vm.HistoryOrders[1].Order).Items.Single().Plu });
                Assert.Equal(2, vm.HistoryFavoriteOrders.Single().Order.id);
            }
        }

        [Fact]
        public void FavouriteIsAddedMadeDefaultAndRemoved()
        {
            using (var db = Orders())
            {
                var c = new HistoryController();
                Assert.Equal(200, Answer(db.Ready(c).AddFavorite("Friday", 1)).StatusCode);
                Assert.Equal(200, Answer(c.SetFavoriteDefault(1)).StatusCode);
                Assert.Equal("1|Friday|1", db.Scalar("SELECT IsFavorite || '|' || FavoriteName || '|' || IsFavoriteDefault FROM OrderHistories WHERE id = 1"));
                Assert.Equal(200, Answer(c.DelFavorite(1)).StatusCode);
                // "0||0" shows FavoriteName cleared to an empty string: a NULL would turn the
                // whole || expression NULL.
                Assert.Equal("0||0", db.Scalar("SELECT IsFavorite || '|' || FavoriteName || '|' || IsFavoriteDefault FROM OrderHistories WHERE id = 1"));
                Assert.Equal(404, Answer(c.DelFavorite(99)).StatusCode);
                // An unknown id and the other user's order 4 both get 404 from all three actions.
                // The query below confirms that order 4 was left untouched.
                Assert.Equal(new[] { 404, 404, 404 }, new[] { c.AddFavorite("Theirs", 4), c.SetFavoriteDefault(4), c.DelFavorite(4) }.Select(r => Answer(r).StatusCode));
                Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM OrderHistories WHERE id = 4 AND IsFavorite IS NULL AND FavoriteName IS NULL AND IsFavoriteDefault = 0"));
            }
        }

        [Fact]
        public void ReOrderFillsTheCartWithTheOrdersItemsAtTodaysPrices()
        {
            using (var db = Orders())
            {
                var r = Answer(db.Ready(new HistoryController()).ReOrder(1));
                Assert.Equal("Order Complete", r.Data);
                // The cart is stored as XML in Carts, keyed by the user id.
                var item = ((string)db.Scalar("SELECT Data FROM Carts WHERE Id = @p0", Seed.UserId)).FromXml<ShoppingCart>().Items.Single();
                // Two colas at today's 2.50 give a SoldPrice of 5.00, which replaces the 1.99 paid
                // originally.
                Assert.Equal(new object[] { 501, 2, 5.00m }, new object[] { item.Plu, item.Qty, item.SoldPrice });
            }
        }

        /// <summary>
        /// The rows cover the user's order at another store, the user's own order requested for
        /// another store, and another user's order. None of them may write a cart.
        /// </summary>
        [Theory]
        [InlineData(3, "", "Please Select You Store")]
        [InlineData(1, "55555555-5555-5555-5555-555555555555", "Please Select You Store")]
        [InlineData(4, "", "Order not Found")]
        public void ReOrderRefusesAnotherStoresOrAnotherUsersOrder(int id, string store, string error)
        {
            using (var db = Orders())
            {
                Assert.Equal(error, Answer(db.Ready(new HistoryController()).ReOrder(id, store)).Error);
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM Carts"));
            }
        }
    }
}
