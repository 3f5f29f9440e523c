/*
 * Repositories that filter store-scoped product rows by PLU and, when loading one store's rows
 * from the database, merge in rows from the stores above it in the master hierarchy. The
 * single-PLU and PLU-range lookups narrow the base class's GetByStore queries.
 * GetByStoresAndPluRange builds on GetAll and changes the caller's store list in place before
 * filtering on it. The overridden GetFromDBByStoreId loads the store's rows in their active
 * window, then walks StoreMasterId upward, adding only keys not already present, so the nearest
 * store's row wins. ProductPriceRepository runs the same walk keyed on PLU and price level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;

namespace BRASALIX.Models
{
    public class ProductDataRepository<T> : StoreDataRepository<T>, IProductDataRepository<T>
            where T : class, IStoreData, IProductData
    {
        public ProductDataRepository()
            : base() { }

        public ProductDataRepository(DbContext dbContext, IList<Store> storeList)
            : this(null, dbContext, storeList) { }

        public ProductDataRepository(ICacheProvider cache, DbContext dbContext, IList<Store> storeList)
            : base(cache, dbContext, storeList) { }

        public ProductDataRepository(ICacheProvider cache, DbContext dbContext)
            : base(cache, dbContext) { }

        public virtual IQueryable<T> GetByStoreAndPlu(Guid storeId, int plu)
        {
            return base.GetByStore(storeId).Where(p => p.plu == plu);
        }

        public virtual IQueryable<T> GetByStoreAndPluRange(Guid storeId, int plu1, int plu2, bool includeOnlineActive = true)
        {
            // Both bounds are inclusive: plu1 = 100 and plu2 = 105 match 100 through 105, and plu1
            // greater than plu2 matches nothing.
            return base.GetByStore(storeId, IncludeOnlineActive: includeOnlineActive).Where(p => p.plu >= plu1 && p.plu <= plu2);
        }

        public virtual IQueryable<T> GetByStoreAndPlu(Store store, int plu)
        {
            return base.GetByStore(store).Where(p => p.plu == plu);
        }

        public virtual IQueryable<T> GetByStoreAndPluRange(Store store, int plu1, int plu2, bool includeOnlineActive = true)
        {
            return base.GetByStore(store, IncludeOnlineActive: includeOnlineActive).Where(p => p.plu >= plu1 && p.plu <= plu2);
        }

        /// <summary>
        /// A null bound leaves that side of the range open, and a null flag counts as false.
        /// </summary>
        public IQueryable<T> GetByStoresAndPluRange(List<Guid> storeList, int? plu1, int? plu2, bool? includeGroupMaster = false, bool? includeMaster = false, bool? includeDeactived = false)
        {
            IQueryable<T> rst = base.GetAll();
            if (plu1 != null)
                rst = rst.Where(p => p.plu >= plu1);
            if (plu2 != null)
                rst = rst.Where(p => p.plu <= plu2);
            // When includeMaster is not true, the master store id is removed even if the caller
            // passed it in.
            if (includeMaster != null && (bool)includeMaster)
            {
                if (!storeList.Contains(AppSettings.MasterStoreID))
                    storeList.Add(AppSettings.MasterStoreID);
            }
            else
                storeList.Remove(AppSettings.MasterStoreID);
            if (includeGroupMaster != null && (bool)includeGroupMaster)
            {
                // Group masters are looked up for the stores already in the list, after the master
                // store step. A group master that is already listed is added again, which does not
                // change the Contains filter.
                var grpMasterList = DbContext.Set<Store>().Where(s => storeList.Contains(s.id)).Select(s => s.GroupMasterStoreID).Where(a => a != null).ToList();
                foreach (Guid grpMaster in grpMasterList)
                    storeList.Add(grpMaster);
            }
            // A row is current when active_on is at or before now and deactived_on is null or not
            // yet passed.
            if (includeDeactived == null || !(bool)includeDeactived)
                rst = rst
                    .Where(p =>
                        DateTime.Now >= p.active_on
                        &&
                        (
                            p.deactived_on == null || p.deactived_on >= DateTime.Now
                        )
                    );
            // The list is read when the query is enumerated, so later changes to it by the caller
            // change the result.
            rst = rst.Where(s => storeList.Contains(s.storeId));
            return rst;
        }

        #region "Update product list to follow master up the hierarchy"
        protected override IQueryable<T> GetFromDBByStoreId(Guid storeId, bool followMaster = true, bool includeOnlineActive = true)
        {
            // rst stays a deferred query, and each Where followed by ToList below runs its own
            // database query against it.
            var rst = DbSet.Where(p => p.active_on <= DateTime.Now)
                        .Where(p => p.deactived_on == null || p.deactived_on >= DateTime.Now);
            var productList = rst.Where(p => p.storeId == storeId).ToList();
            Guid masterStore = AppSettings.MasterStoreID;

            // A franchise master store, when set, replaces the app-wide master as the point where
            // the walk stops.
            if (this != null && Store != null && Store.Franchise != null && Store.Franchise.MasterStoreId != null)
                masterStore = (Guid)Store.Franchise.MasterStoreId;

            if (followMaster)
            {
                Guid storeMaster = StoreMasterId(storeId);
                // For store A whose master is B, and B's master is the stop store M: A's rows load
                // first, then B's, then M's, and the loop breaks. A store that is its own master
                // ends the loop at once.
                while (storeMaster != storeId)
                {
                    // The master's rows are materialised before the in-memory Exists check, so an
                    // existing PLU keeps the nearer store's row.
                    productList.AddRange(rst.Where(p => p.storeId == storeMaster).ToList().Where(p => !productList.Exists(s => s.plu == p.plu)).ToList());
                    storeId = storeMaster;
                    if (storeMaster == masterStore) break;
                    storeMaster = StoreMasterId(storeMaster);
                }
            }
            // The queryable wraps an in-memory list, so further filters run in memory rather than
            // in the database.
            return productList.OrderBy(p => p.plu).AsQueryable();
        }

        #endregion


    }

    public class ProductPriceRepository : ProductDataRepository<ProductPrice>
    {
        public ProductPriceRepository(DbContext dbContext, IList<Store> storeList)
            : this(null, dbContext, storeList) { }

        public ProductPriceRepository(ICacheProvider cache, DbContext dbContext, IList<Store> storeList)
            : base(cache, dbContext, storeList) { }

        public ProductPriceRepository(ICacheProvider cache, DbContext dbContext)
            : base(cache, dbContext) { }

        #region "Update product price list to follow store hierarchy"

        protected override IQueryable<ProductPrice> GetFromDBByStoreId(Guid storeId, bool followMaster = true, bool includeOnlineActive = true)
        {
            var rst = DbSet.Where(p => p.active_on <= DateTime.Now)
                        .Where(p => p.deactived_on == null || p.deactived_on >= DateTime.Now);
            var priceList = rst.Where(p => p.storeId == storeId).ToList();
            Guid masterStore = AppSettings.MasterStoreID;

            if (this != null && Store != null && Store.Franchise != null && Store.Franchise.MasterStoreId != null)
                masterStore = (Guid)Store.Franchise.MasterStoreId;

            if (followMaster)
            {
                Guid storeMaster = StoreMasterId(storeId);
                // As in the product walk, the loop ends at the masterStore or at a store that is
                // its own master.
                while (storeMaster != storeId)
                {
                    // If the store has PLU 5 at level 1 and the master has PLU 5 at levels 1 and
                    // 2, only level 2 is added.
                    priceList.AddRange(rst.Where(p => p.storeId == storeMaster).ToList()
                        .Where(p => !priceList.Exists(s => s.plu == p.plu && s.priceLevel == p.priceLevel)).ToList());
                    storeId = storeMaster;
                    if (storeMaster == masterStore) break;
                    storeMaster = StoreMasterId(storeMaster);
                }
            }

            // Do not store inactive product prices in master cache.
            if (Cache != null)
                priceList = priceList.Where(p => p.active).ToList();

            // Sorting by PLU and then price level orders the levels of each PLU together.
            return priceList.OrderBy(p => p.plu).ThenBy(p => p.priceLevel).AsQueryable();
        }

        #endregion
    }
}
