/*
 * Stores carts by Guid, with a per-cart cache entry in front of the database. GetById treats a
 * cart whose Data is null or empty as absent, and on a database miss it caches an empty
 * placeholder so repeat lookups return null without querying again. Add and SaveToDb both insert
 * or update depending on whether the row exists, and then cache the passed entity. Add, Update,
 * Delete and SaveToDb call Cache without a null check, so they rely on a cache having been
 * supplied.
 */
using System;
using System.Linq;
using System.Web;
using BRASALIX.Models;

namespace BRASALIX.Models
{
    public class CartRepository : EFRepositoryWithCache<Cart>
    {
        private readonly object lockObject = new object();
        public CartRepository(ICacheProvider cache, System.Data.Entity.DbContext dbContext) : base(cache, dbContext)
        {
        }
        /// <summary>
        /// Trace for an unknown id: cache miss, database miss, a Cart { Id, Data = "" } is cached,
        /// and null is returned; for the lifetime of that entry later calls return null from the
        /// cache alone. Any exception in the cache path is swallowed and the method falls back to a
        /// plain database read.
        /// </summary>
        public override Cart GetById(Guid Id)
        {
            try
            {
                if (Cache != null)
                {
                    var key = typeof(Cart).Name + "_" + Id.ToString();
                    var data = Cache.Get(key) as Cart;
                    if (data == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                data = GetFromDbById(Id);
                                if (data == null)
                                {
                                    data = new Cart()
                                    {
                                        Data = "",
                                        Id = Id
                                    };
                                }
                                Cache.Set(key, data, 10, true);
                            }
                            else
                                data = Cache.Get(key) as Cart;
                        }
                    }
                    // An empty Data string marks "no cart", so placeholders and emptied carts look
                    // the same to callers.
                    if (!string.IsNullOrEmpty(data.Data))
                    {
                        return data;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
            }
            return GetFromDbById(Id);
        }

        public override void Add(Cart entity, bool ImmediatedCommit = false)
        {
            // The existence check makes Add an upsert, so saving a cart whose Guid is already
            // stored updates that row instead of inserting a duplicate key.
            var item = Get(s => s.Id == entity.Id).FirstOrDefault();
            if (item == null)
            {
                base.Add(entity, ImmediatedCommit);
            }
            else
            {
                base.Update(entity, ImmediatedCommit);
            }

            Cache.Set(typeof(Cart).Name + "_" + entity.Id.ToString(), entity, 10, true);
        }

        public override void Update(Cart entity, bool ImmediatedCommit = true)
        {
            base.Update(entity, ImmediatedCommit);
            Cache.Set(typeof(Cart).Name + "_" + entity.Id.ToString(), entity, 10, true);
        }
        /// <summary>
        /// Database errors are swallowed so the cache entry below is invalidated even when the
        /// delete fails.
        /// </summary>
        public override void Delete(Guid id, bool ImmediatedCommit = false)
        {
            try
            {
                var entity = GetFromDbById(id);
                if (entity != null)
                {
                    base.Delete(entity, ImmediatedCommit);
                }
            }
            catch (Exception)
            {
            }
            Cache.Invalidate(typeof(Cart).Name + "_" + id.ToString());
        }

        /// <summary>
        /// Reads through Get on the DbSet, bypassing both caches, so the result is a tracked entity
        /// or null.
        /// </summary>
        public Cart GetFromDbById(Guid Id)
        {
            return Get(s => s.Id == Id).FirstOrDefault();
        }

        /// <summary>
        /// On an existing row only Data is copied onto the tracked entity and the update always
        /// commits, whatever ImmediatedCommit says; a new row is added and committed only if asked.
        /// </summary>
        public void SaveToDb(Cart entity, bool ImmediatedCommit = false)
        {
            var data = GetFromDbById(entity.Id);
            if (data == null)
            {
                base.Add(entity, ImmediatedCommit);
            }
            else
            {
                data.Id = entity.Id;
                data.Data = entity.Data;
                base.Update(data, true);
            }
            Cache.Set(typeof(Cart).Name + "_" + entity.Id.ToString(), entity, 10, true);
        }
    }
}
