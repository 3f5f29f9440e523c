/*
 * Keeps single address records in a per-record cache that sits in front of the database, keyed by
 * type name and id with a lifetime argument of 10. GetById checks the cache first and, on a miss,
 * loads the record with its Location under a lock and stores it. Add and Update write the entity
 * into that cache after the base call, and Delete invalidates the key only when a row was found.
 * GetAll goes through Get, which queries the DbSet directly, so active-record listings skip the
 * inherited whole-table cache.
 */
using AutoMapper;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace BRASALIX.Models
{
    public class AddressDataRepository<T> : EFRepositoryWithCache<T>, IAddressDataRepository<T> where T : class, IAddressData
    {
        /// <summary>
        /// Each repository instance has its own lock, so it only stops duplicate database loads
        /// among callers that share this instance.
        /// </summary>
        private readonly object lockObject = new object();
        protected IList<Store> StoreList;

        public AddressDataRepository() { }

        public AddressDataRepository(DbContext dbContext) : this(null, dbContext) { }

        public AddressDataRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext) { }

        /// <summary>
        /// The int id is passed to GetFromDBById, which matches it against the record's id.
        /// </summary>
        public override T GetById(int Id)
        {
            if (Cache != null)
            {
                // For a type named Address and Id 42 the key is "Address_42"; Add, Update and
                // Delete build the same format and must stay in step with it.
                string key = typeof(T).Name + "_" + Id.ToString();
                var data = Cache.Get(key) as T;
                if (data == null)
                {
                    lock (lockObject)
                    {
                        // The second check inside the lock lets a caller that waited find the
                        // value another thread just stored, instead of querying again.
                        if (Cache.Get(key) == null)
                        {
                            data = GetFromDBById(Id);
                            Cache.Set(key, data, 10, true);
                        }
                        else
                            data = Cache.Get(key) as T;
                    }
                }

                return data;
            }
            else
                return GetFromDBById(Id);
        }

        public override void Add(T entity, bool ImmediatedCommit = false)
        {
            base.Add(entity, ImmediatedCommit);
            if (this.Cache != null)
                Cache.Set(typeof(T).Name + "_" + entity.id.ToString(), entity, 10, true);
        }

        public override void Update(T entity, bool ImmediatedCommit = true)
        {
            // The key is computed before the base update so the stale entry can be dropped first
            // and then replaced with the passed entity.
            var key = typeof(T).Name + "_" + entity.id.ToString();
            if (Cache != null && Cache.IsSet(key))
            {
                Cache.Invalidate(key);
            }
            base.Update(entity, ImmediatedCommit);
            if (Cache != null)
                Cache.Set(key, entity, 10, true);
        }

        protected virtual T GetFromDBById(int Id)
        {
            // Include("Location") eager-loads the location so the cached copy carries it without a
            // later lazy load.
            return DbSet.Include("Location").Where(s => s.id == Id).FirstOrDefault();
        }

        public override IQueryable<T> GetAll()
        {
            return Get(s => ! s.NotActive);
        }

        public override void Delete(int id, bool ImmediatedCommit = false)
        {
            var key = typeof(T).Name + "_" + id.ToString();
            // The lookup goes through the DbSet rather than the cache, so the entity is tracked by
            // this context before base.Delete marks it Deleted; an unknown id deletes nothing and
            // leaves the cache untouched.
            var entity = Get(a => a.id == id).FirstOrDefault();
            if (entity != null)
            {
                base.Delete(entity, ImmediatedCommit);
                if (Cache != null)
                    Cache.Invalidate(key);
            }
        }
    }
}
