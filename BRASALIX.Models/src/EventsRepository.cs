/*
 * Serves the events for a franchise that are active today, reading them through the inherited Get
 * and keeping results in the shared cache. Both public lookups follow one pattern: check the
 * cache, and on a miss take lockObject, check again, then query and store the result, so
 * concurrent callers on one instance query the database once. A miss that finds no data is stored
 * as a default Events entry, so later calls stay off the database, and the public methods filter
 * what they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;


namespace BRASALIX.Models
{
    public class EventsRepository : EFRepositoryWithCache<Events>
    {
        /// <summary>
        /// Instance field, so the lock only serializes callers that share this repository object.
        /// </summary>
        private readonly object lockObject = new object();
        public EventsRepository(ICacheProvider cache, DbContext dbContext)
            : base(cache, dbContext)
        {
        }

        public IQueryable<Events> GetByFranchise(Guid FranchiseId)
        {


            if (Cache != null)
            {
                // Key is the type name, an underscore and the franchise Guid text.
                var key = typeof(Events).Name + "_" + FranchiseId.ToString();
                var item = Cache.Get(key) as List<Events>;
                if (item == null)
                {
                    lock (lockObject)
                    {
                        if (Cache.Get(key) == null)
                        {
                            var itemToCache = GetEventsFromDB(FranchiseId).ToList();
                            // item and itemToCache are the same list object, so the default entry
                            // added below is also in item.
                            item = itemToCache;
                            if (item.Count == 0)
                            {
                                itemToCache.Add(new Events());
                            }

                            Cache.Set(key, itemToCache, 1440, true);

                        }
                        else
                            item = Cache.Get(key) as List<Events>;
                    }
                }
                // Returns a copy of the whole list when at least one entry has a ProductCategory,
                // otherwise an empty query.
                if (item != null && item.Any(s => s.ProductCategory != null))
                    return item.ToList().AsQueryable();
                else
                    return new List<Events>().AsQueryable();
            }
            else
                return GetEventsFromDB(FranchiseId).ToList().AsQueryable();

        }

        public Events GetByEventName(Guid FranchiseId, string eventName)
        {
            if (Cache != null)
            {
                // The name follows the Guid with no separator, and the key is case-sensitive while
                // the database match ignores case, so "Promo" and "promo" get separate cache
                // entries.
                var key = typeof(Events).Name + "_" + FranchiseId.ToString() + eventName;
                var item = Cache.Get(key) as Events;
                if (item == null)
                {
                    lock (lockObject)
                    {
                        if (Cache.Get(key) == null)
                        {
                            var itemToCache = GetEventNameFromDB(FranchiseId, eventName);
                            item = itemToCache;
                            if (itemToCache == null)
                            {
                                Cache.Set(key, new Events(), 1440, true);

                            }
                            else
                                Cache.Set(key, item, 1440, true);

                        }
                        else
                            item = Cache.Get(key) as Events;
                    }
                }
                // Only an entry with a positive ID is returned; any other cached value yields
                // null.
                if (item != null && item.ID > 0)
                {
                    return item;
                }
                else
                {
                    return null;
                }
            }
            else
                return GetEventNameFromDB(FranchiseId, eventName);
        }

        private IQueryable<Events> GetEventsFromDB(Guid FranchiseId)
        {
            // Comparisons use dates only, so an event that starts today in the evening or ends
            // today in the morning still counts as active today.
            var todayDate = DateTime.Now.Date;
            return Get(s => s.franchiseid != null && s.franchiseid == FranchiseId && DbFunctions.TruncateTime(s.StartDate) <= todayDate && DbFunctions.TruncateTime(s.EndDate) >= todayDate);
       
        }

        private Events GetEventNameFromDB(Guid FranchiseId, string name = "")
        {
            var todayDate = DateTime.Now.Date;
            return Get(s => s.franchiseid != null && s.franchiseid == FranchiseId && name.ToLower() == s.EventName.ToLower()
            && DbFunctions.TruncateTime(s.StartDate) <= todayDate && DbFunctions.TruncateTime(s.EndDate) >= todayDate).FirstOrDefault();
        }


    }
}
