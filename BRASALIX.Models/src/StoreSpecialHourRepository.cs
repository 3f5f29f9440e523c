/*
 * Caches the special hours dated from yesterday through fourteen days ahead, with Reason and
 * OrderType loaded, as one list under the type name, filled once per miss under the lock. With no
 * cache the same window is queried directly on each call.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;


namespace BRASALIX.Models
{
    public class StoreSpecialHourRepository : EFRepositoryWithCache<StoreSpecialHour>
    {
        private readonly object lockObject = new object();

        public StoreSpecialHourRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext)
        {
        }

        public override IQueryable<StoreSpecialHour> GetAll()
        {
            if (Cache != null)
            {
                var key = typeof(StoreSpecialHour).Name;
                var item = Cache.Get(key) as List<StoreSpecialHour>;
                if (item == null)
                {
                    lock (lockObject)
                    {
                        if(Cache.Get(key) == null)
                        {
                            var itemToCache = GetFromDB().ToList();
                            item = itemToCache;
                            if (item.Count == 0)
                            {
                                // An empty window is cached as one default StoreSpecialHour so the
                                // cache entry exists; that entry is also returned to callers.
                                itemToCache.Add(new StoreSpecialHour());
                            }
                            Cache.Set(key, itemToCache, 1440, true);
                        }                     
                        else
                            item = Cache.Get(key) as List<StoreSpecialHour>;
                    }
                }
                // ToList copies the cached list, so callers get a new list rather than the stored
                // one.
                return item.ToList().AsQueryable();
            }
            else
                return GetFromDB().ToList().AsQueryable();
        }

        private IQueryable<StoreSpecialHour> GetFromDB()
        {
            var startDate = DateTime.Today.Date.AddDays(-1);
            // Both bounds are midnight values and Date is compared without truncation, so a row on
            // the last day at midnight matches but a later time that day does not.
            var endDate = DateTime.Today.Date.AddDays(14);
            return Get()
                .Include(s => s.Reason)
                .Include(s => s.OrderType)
                .Where(q => q.Date>=startDate && q.Date <= endDate);
        }
    }
}
