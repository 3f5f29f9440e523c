/*
 * Caches every StoreOrderTypeHour, with its OrderType and DeliveryProcessors loaded in the same
 * query, as one list under the type name. On a miss the lock and second cache check let one caller
 * per instance query the database; with no cache it falls back to the inherited GetAll.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    public class StoreOrderTypeHourRepository : EFRepositoryWithCache<StoreOrderTypeHour>
    {
        private readonly object lockObject = new object();

        public StoreOrderTypeHourRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext)
        {
        }

        public override IQueryable<StoreOrderTypeHour> GetAll()
        {
            if (Cache != null)
            {
                var key = typeof(StoreOrderTypeHour).Name;
                var item = Cache.Get(key) as List<StoreOrderTypeHour>;
                if (item == null)
                {
                    lock (lockObject)
                    {
                        if(Cache.Get(key) == null)
                        {
                            // These Include calls apply only on the cached path; an empty list is
                            // cached as it is, and since it is not null later calls still skip the
                            // database.
                            var itemToCache = GetAllFromDB()
                            .Include(s => s.OrderType)
                            .Include(s => s.DeliveryProcessors)
                            .ToList();

                            item = itemToCache;

                            Cache.Set(key, itemToCache, 1440, true);
                        }
                        else
                            item = Cache.Get(key) as List<StoreOrderTypeHour>;
                        
                    }
                    
                }
                return item.AsQueryable();
            }
            else
                return base.GetAll();
        }
    }

}
