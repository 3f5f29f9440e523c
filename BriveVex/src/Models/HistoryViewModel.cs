/*
 * Builds a user's order history within one franchise: a list of recent orders and a list of
 * favorite orders. Each order is wrapped in an OrderHistoryViewModel, which receives the active
 * product query. The constructor fills both lists by querying through Uow.Instance.
 */
using BRASALIX.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BriveVex.Models
{
    public class HistoryViewModel
    {
        public List<OrderHistoryViewModel> HistoryOrders { get; set; }
        public List<OrderHistoryViewModel> HistoryFavoriteOrders { get; set; }
        public HistoryViewModel(Guid CurrentUserId, Guid StoreId, Guid franchiseId, IQueryable<Product> activeProducts)
        {
            HistoryOrders = new List<OrderHistoryViewModel>();
            HistoryFavoriteOrders = new List<OrderHistoryViewModel>();
            BRASALIX.Models.Franchise frnc = Uow.Instance.RepoOf<BRASALIX.Models.Franchise>().GetById(franchiseId);
            // The franchise's store ids are loaded into memory so the next query can keep only
            // orders placed at those stores.
            var BrandStores = Uow.Instance.RepoOf<Store>().GetAll().Where(s => s.FranchiseId == franchiseId).Select(i => i.id).ToList();

            // The five newest orders by SalesDate are taken, with ties broken by higher id.
            // Include loads each order's Items along with the order.
            var list = Uow.Instance.RepoOf<OrderHistory>()
                                  .GetAll()
                                  .Include(b => b.Items)
                                  .Where(g => g.CustomerId.Value == CurrentUserId && BrandStores.Any(s => g.StoreId == s))
                                  .OrderByDescending(o => o.SalesDate)
                                  .ThenByDescending(o => o.id)
                                  .Take(5)
                                  .ToList();

            foreach (OrderHistory h in list)
            {
                HistoryOrders.Add(new OrderHistoryViewModel(h, activeProducts));
            }
            // Favorites are filtered by customer only, not by the franchise's stores. Sorting the
            // bool in descending order puts IsFavoriteDefault true first, and at most two orders
            // are kept.
            list = Uow.Instance.RepoOf<OrderHistory>()
                .GetAll().Include(b => b.Items)
                .Where(g => g.CustomerId.Value == CurrentUserId && g.IsFavorite == true)
                .OrderByDescending(o => o.IsFavoriteDefault)
                .Take(2)
                .ToList();
            foreach (OrderHistory h in list)
            {
                HistoryFavoriteOrders.Add(new OrderHistoryViewModel(h, activeProducts));
            }
        }
    }
}
