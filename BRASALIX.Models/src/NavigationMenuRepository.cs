/*
 * Lists the active navigation menus of the current brand, ordered by DisplayOrder, and caches them
 * as a list per brand with a lifetime argument of 1440. On a miss, the list is loaded under a lock
 * with a second check so waiting callers reuse it. Any exception while reading or filling the
 * cache makes it fall back to the direct query in GetAllFromDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BRASALIX.Models
{
    public class NavigationMenuRepository : EFRepositoryWithCache<NavigationMenu>
    {
        private readonly object lockObject = new object();
        public NavigationMenuRepository(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(cache, dbContext)
        {
        }
        public override IQueryable<NavigationMenu> GetAll()
        {
            try
            {
                if (Cache != null)
                {
                    // The "Telmevik" brand reads the "BRASALIX" menus; the key includes the app
                    // name so each brand caches its own menu list.
                    var appName = AppSettings.BrandName == "Telmevik" ? "BRASALIX" : AppSettings.BrandName;
                    // For a brand name "Shop" the key is "NavigationMenu_Shop"; the brand mapping
                    // above must match the one in GetAllFromDB, or the key and the cached rows
                    // would refer to different brands.
                    var key = $"{typeof(NavigationMenu).Name}_{appName}";
                    var data = Cache.Get(key) as List<NavigationMenu>;
                    if (data == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                // The rows are cached as a List, and the reads above cast to List,
                                // so both sides must keep that type.
                                data = GetAllFromDB().ToList();
                                Cache.Set(key, data, 1440, true);
                            }
                            else
                                data = Cache.Get(key) as List<NavigationMenu>;
                        }
                    }
                    return data.AsQueryable();
                }
                return GetAllFromDB();
            }
            catch (Exception)
            {
                // The fallback returns a live database query rather than a list, so callers get
                // the same menus but not a cached copy.
                return GetAllFromDB();
            }
        }
        /// <summary>
        /// Overriding this also changes what the inherited GetAll would load, so the brand filter
        /// applies on both the cached and uncached paths.
        /// </summary>
        protected override IQueryable<NavigationMenu> GetAllFromDB()
        {
            var appName = AppSettings.BrandName == "Telmevik" ? "BRASALIX" : AppSettings.BrandName;
            return DbSet.Where(m => m.IsActive == true && m.ApplicationName == appName).OrderBy(m => m.DisplayOrder);
        }
    }
}
