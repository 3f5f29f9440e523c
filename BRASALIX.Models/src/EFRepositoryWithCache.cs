/*
 * Puts a whole-table cache in front of GetAll: on a miss, the table is read once under a lock,
 * materialized, and stored under the type name with a lifetime argument of 1440. Callers then get
 * an in-memory queryable, so their later LINQ runs as LINQ to Objects, not SQL. Without a cache,
 * GetAll falls through to the plain DbSet.
 */
using System.Linq;
using System.Web;

namespace BRASALIX.Models
{
    public class EFRepositoryWithCache<T> : EFRepository<T> where T : class
    {
        /// <summary>
        /// The lock is per instance, so it only prevents duplicate loads among callers that share
        /// this repository.
        /// </summary>
        private object lockObject = new object();
        public EFRepositoryWithCache(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(dbContext)
        {
            Cache = cache;
        }

        public EFRepositoryWithCache()
        {
        }

        protected ICacheProvider Cache { get; set; }

        protected virtual IQueryable<T> GetAllFromDB()
        {
            return base.GetAll();
        }

        public override IQueryable<T> GetAll()
        {
            if (Cache != null)
            {
                var key = typeof(T).Name;
                var data = Cache.Get(key) as IQueryable<T>;
                if (data == null)
                {
                    lock (lockObject)
                    {
                        if (Cache.Get(key) == null)
                        {
                            data = GetAllFromDB();
                            // Materializing before caching stores the rows themselves rather than
                            // a query that would go back to the database through this DbContext on
                            // every enumeration.
                            var list = data.ToList();
                            data = list.AsQueryable();
                            Cache.Set(key, data, 1440, true);
                        }
                        else
                            data = Cache.Get(key) as IQueryable<T>;
                    }
                }
                return data;
            }
            else
                return base.GetAll();
        }
    }
}
