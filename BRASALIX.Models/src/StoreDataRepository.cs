/*
 * Reads store-scoped rows that are active now, from a store and from its master store, with the
 * store's own rows ordered first. GetByStore keeps each store's list in the cache under the type
 * name plus the store id, and falls back to a direct database query on any error. The master store
 * is chosen by StoreMasterId from the Store field, which GetByStore(Store) sets and a StoreList
 * lookup can fill, so it carries over between calls on one instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    public class StoreDataRepository<T> : EFRepositoryWithCache<T>, IStoreDataRepository<T> where T : class, IStoreData
    {
        protected IList<Store> StoreList;
        protected Store Store;
        /// <summary>
        /// The lock belongs to the repository instance, so only loads through the same instance
        /// wait on one another.
        /// </summary>
        readonly object lockObject = new object();

        public StoreDataRepository() { }
        public StoreDataRepository(DbContext dbContext, IList<Store> storeList) : this(null, dbContext, storeList) { }

        public StoreDataRepository(ICacheProvider cache, DbContext dbContext, IList<Store> storeList)
            : base(cache, dbContext)
        { StoreList = storeList; }

        public StoreDataRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext) { }

        public StoreDataRepository(ICacheProvider cache, DbContext dbContext, Store store) : base(cache, dbContext) { this.Store = store; }

        public virtual IQueryable<T> GetByStore(Guid storeId, bool followMaster = true, bool IncludeOnlineActive = true)
        {
            if (Cache != null)
            {

                //-------changed to allow only one thread access, 
                //regardless of storeid or franchise

                string key = typeof(T).Name + "_" + storeId.ToString();

                List<T> value = Cache.Get(key) as List<T>;

                try
                {
                    // A cached empty list is not reloaded: the check inside the lock reloads only
                    // when nothing is cached, so the empty list is returned.
                    if (value == null || value.Count == 0)
                    {
                        lock (lockObject)
                        {
                            // Checked again inside the lock so a thread that waited does not
                            // reload a list another thread has just stored.
                            if (Cache.Get(key) == null)
                            {
                                value = GetFromDBByStoreId(storeId, followMaster, IncludeOnlineActive).ToList();
                                Cache.Set(key, value, 1440, true);

                            }
                            else
                                value = Cache.Get(key) as List<T>;
                        }
                    }

                    return value.AsQueryable();

                }
                catch (Exception)
                {
                    // Any failure, including a cached value that is not a List<T> and so leaves
                    // value null, falls back to the uncached query.
                    return GetFromDBByStoreId(storeId, followMaster, IncludeOnlineActive);
                }

            }


            return GetFromDBByStoreId(storeId, followMaster, IncludeOnlineActive);
        }

        public virtual IQueryable<T> GetByStore(Store store, bool followMaster = true, bool IncludeOnlineActive = true)
        {
            if (Cache != null)
            {

                // The given store becomes the Store that StoreMasterId reads, and a null store
                // becomes an empty Store; this happens only when a cache is present.
                this.Store = store ?? new Store();

                //-------changed to allow only one thread access, 
                //regardless of storeid or franchise

                string key = typeof(T).Name + "_" + store.id.ToString();

                List<T> value = Cache.Get(key) as List<T>;

                try
                {
                    if (value == null || value.Count == 0)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                value = GetFromDBByStoreId(store.id, followMaster, IncludeOnlineActive).ToList();
                                Cache.Set(key, value, 1440, true); // Cache for 24 hours

                            }
                            else
                                value = Cache.Get(key) as List<T>;
                        }
                    }

                    return value.AsQueryable();

                }
                catch (Exception)
                {
                    return GetFromDBByStoreId(store.id, followMaster, IncludeOnlineActive);
                }

            }


            return GetFromDBByStoreId(store.id, followMaster, IncludeOnlineActive);
        }

        /// <summary>
        /// Unlike the other reads, this keeps rows whose active_on is still in the future, dropping
        /// only those already deactivated.
        /// </summary>
        public IQueryable<T> GetCurrentAndFuture()
        {
            return DbSet.Where(p => p.deactived_on == null || p.deactived_on > DateTime.Now);
        }

        public override void Add(T entity, bool ImmediatedCommit = false)
        {
            // created_on uses local time, as do the active and deactivation checks in this class.
            entity.created_on = DateTime.Now;
            base.Add(entity, ImmediatedCommit);
        }

        public override void Update(T entity, bool ImmediatedCommit = false)
        {
            base.Update(entity, ImmediatedCommit);
        }

        protected virtual IQueryable<T> GetFromDBByStoreId(Guid storeId, bool followMaster = true, bool includeOnlineActive = true)
        {
            var masterId = StoreMasterId(storeId);

            // With followMaster the master store's rows follow the store's own, so the store's
            // row comes first where both have one.
            return DbSet.Where(prop => prop.storeId == storeId || (followMaster && prop.storeId == masterId))
                         .Where(p => p.active_on <= DateTime.Now)       //active now
                         .Where(p => p.deactived_on == null ||          //not deactivated
                                     p.deactived_on > DateTime.Now)     //or will be deactivated in the future
                         .OrderBy(p => p.storeId == storeId ? 0 : 1);
        }
        protected override IQueryable<T> GetAllFromDB()
        {
            return DbSet.Where(p => (p.active_on <= DateTime.Now))
                        .Where(p => ((p.deactived_on == null) || (p.deactived_on > DateTime.Now)));
        }

        /// <summary>
        /// Returns the store's group master when it has one other than itself, else the franchise
        /// master, else AppSettings.MasterStoreID. Example: a Store whose GroupMasterStoreID is G
        /// gives G for any other storeId; for storeId G it gives the franchise master if set.
        /// </summary>
        protected Guid StoreMasterId(Guid storeId)
        {

            var masterId = AppSettings.MasterStoreID;

            if (Store == null && storeId == masterId)
                return storeId;

            if (Store != null && Store.Franchise != null && Store.Franchise.MasterStoreId.HasValue)
                masterId = Store.Franchise.MasterStoreId.Value;

            // The store found here stays in the Store field, so later calls reuse it even for
            // another storeId; its franchise master is not read in this call because that check
            // ran above. SingleOrDefault throws if two stores share the id.
            if (Store == null && StoreList != null)
                Store = StoreList.SingleOrDefault(s => s.id == storeId);

            return (Store != null && Store.GroupMasterStoreID.HasValue && Store.GroupMasterStoreID.Value != storeId) ? Store.GroupMasterStoreID.Value : masterId;
        }

    }
}
