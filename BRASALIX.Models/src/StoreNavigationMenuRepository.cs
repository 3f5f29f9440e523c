/*
 * Serves active store navigation menus from a cached list. GetAll reads the entry stored under the
 * type name, loads and stores it under a lock when it is absent, and returns a query over the
 * in-memory list. With no cache provider it queries the database each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BRASALIX.Models
{
    /// <summary>
    /// Caches active store menus under the type name for 1440 minutes, falling back to the database
    /// on any error.
    /// </summary>
    public class StoreNavigationMenuRepository : EFRepositoryWithCache<StoreNavigationMenu>
    {
        private readonly object lockObject = new object();
        public StoreNavigationMenuRepository(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(cache, dbContext)
        {
        }
        public override IQueryable<StoreNavigationMenu> GetAll()
        {
            try
            {
                if (Cache != null)
                {
                    var key = typeof(StoreNavigationMenu).Name;
                    var data = Cache.Get(key) as List<StoreNavigationMenu>;
                    if (data == null)
                    {
                        // Each repository instance has its own lock, so two instances can both
                        // miss and load the same key.
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                data = GetAllFromDB().ToList();
                                Cache.Set(key, data, 1440, true);
                            }
                            else
                                data = Cache.Get(key) as List<StoreNavigationMenu>;
                        }
                    }
                    // Any filtering or ordering that callers add runs over this in-memory list.
                    return data.AsQueryable();
                }
                return GetAllFromDB();
            }
            catch (Exception)
            {
                return GetAllFromDB();
            }
        }
        /// <summary>
        /// The query is deferred until it is enumerated; the load above materialises it with
        /// ToList.
        /// </summary>
        protected override IQueryable<StoreNavigationMenu> GetAllFromDB()
        {
            // Goes through Get, so only active rows are cached.
            return Get(m => m.IsActive);
        }
    }
}
