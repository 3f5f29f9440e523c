/*
 * Loads ProductCalorie rows into a cache entry once and gives callers an in-memory query over that
 * list. GetAll checks the cache, loads under a lock on a miss, and otherwise returns the database
 * query directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BRASALIX.Models
{
    /// <summary>
    /// Caches every calorie row under the type name for 1440 minutes, falling back to the database
    /// on any error.
    /// </summary>
    public class ProductCalorieRepository : EFRepositoryWithCache<ProductCalorie>
    {
        private readonly object lockObject = new object();
        public ProductCalorieRepository(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(cache, dbContext)
        {
        }
        public override IQueryable<ProductCalorie> GetAll()
        {
            try
            {
                if (Cache != null)
                {
                    var key = typeof(ProductCalorie).Name;
                    var data = Cache.Get(key) as List<ProductCalorie>;
                    if (data == null)
                    {
                        // The lock object belongs to this instance, so the re-check only
                        // serialises threads that use the same repository.
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                data = GetAllFromDB().ToList();
                                Cache.Set(key, data, 1440, true);
                            }
                            else
                                data = Cache.Get(key) as List<ProductCalorie>;
                        }
                    }
                    // Callers' filters and ordering then run over the cached list in memory, not
                    // against the database.
                    return data.AsQueryable();
                }
                // With no cache provider, the deferred database query is returned and runs again
                // on each enumeration.
                return GetAllFromDB();
            }
            catch (Exception)
            {
                return GetAllFromDB();
            }
        }
        protected override IQueryable<ProductCalorie> GetAllFromDB()
        {
            // Get() with no filter or ordering returns the whole set.
            return base.Get();
        }
    }
}
