/*
 * Looks up franchises by id, by brand name, or all together, caching each result under its own key
 * with the same double-checked lock as the other repositories. Each public method wraps the cache
 * path in try/catch and, on any exception, repeats the lookup directly against the database. The
 * brand and full-list lookups go through GetBrandNameFromDB and GetAllFromDB, which wrap the
 * inherited Get.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace BRASALIX.Models
{
    public class FranchiseRepository : EFRepositoryWithCache<Franchise>
   {
        private readonly object lockObject = new object();

        public FranchiseRepository(ICacheProvider cache, DbContext dbContext)
            : base(cache, dbContext)
        {
        }

        public override Franchise GetById(Guid Id)
        {
            try
            {
                if (Cache != null)
                {
                    // Key is "Franchise_" plus the Guid text; the brand lookup uses the same
                    // prefix followed by the name.
                    var key = typeof(Franchise).Name + "_" + Id.ToString();
                    var item = Cache.Get(key) as Franchise;
                    if (item == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                item = base.GetById(Id);
                                // Whatever base.GetById returns is stored as it is, with no
                                // placeholder for a missing row.
                                Cache.Set(key, item, 1440, true);
                            }
                            else
                                item = Cache.Get(key) as Franchise;
                        }
                    }
                    return item;
                }
                return base.GetById(Id);
            }
            catch (Exception ex)
            {
                //failed to read from cache, process request from DB
                return base.GetById(Id);
            }

        }
        public override Franchise GetById(string brandName)
        {
            try
            {
                if (Cache != null)
                {
                    // Uses the name as passed, while GetBrandNameFromDB substitutes
                    // AppSettings.BrandName for a null or empty name, so the key and the queried
                    // name can differ.
                    var key = typeof(Franchise).Name + "_" + brandName;
                    var item = Cache.Get(key) as Franchise;
                    if (item == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                item = GetBrandNameFromDB(brandName);
                                Cache.Set(key, item, 1440, true);
                            }
                            else
                                item = Cache.Get(key) as Franchise;
                        }
                    }
                    return item;
                }
                return GetBrandNameFromDB(brandName);
            }
            catch (Exception ex)
            {
                //failed to read from cache, process request from DB
                return GetBrandNameFromDB(brandName);
            }
        }
        public override IQueryable<Franchise> GetAll()
        {
            try
            {
                if (Cache != null)
                {
                    // The plain type name, with no suffix, keeps the full list apart from the
                    // single-franchise keys.
                    var key = typeof(Franchise).Name;
                    var item = Cache.Get(key) as List<Franchise>;
                    if (item == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(key) == null)
                            {
                                item = GetAllFromDB().ToList();
                                Cache.Set(key, item, 1440, true);
                            }
                            else
                                item = Cache.Get(key) as List<Franchise>;
                        }
                    }
                    // The cached path returns an in-memory queryable over the stored list; the
                    // uncached and fallback paths return a database query that runs when
                    // enumerated.
                    return item.AsQueryable();
                }
                return GetAllFromDB();
            }
            catch (Exception ex)
            {
                //failed to read from cache, process request from DB
                return GetAllFromDB();
            }
        }
        protected override IQueryable<Franchise> GetAllFromDB()
        {
            // No filter, so every Franchise row.
            return base.Get();
        }
        protected Franchise GetBrandNameFromDB(string brandname)
        {
            if (string.IsNullOrEmpty(brandname))
                brandname = AppSettings.BrandName;
            // Case-insensitive match on brandname that skips rows with a null or empty brandname;
            // the first match is returned, or null when none matches.
            return base.Get(f => !string.IsNullOrEmpty(f.brandname) && f.brandname.Equals(brandname, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }
    }
}
