/*
 * Creates and hands out one unit of work per HTTP request, holding one BRASALIXEntities context
 * and a map from entity type to repository. Instance keeps the object in HttpContext.Items under
 * "UOW", so callers within a request share its context and repositories. The constructor registers
 * a fixed set of repositories, then picks Redis or SQL-dependency caching per entity from the
 * brasalixCache section, then adds defaults for the types that section left out. Redis providers
 * are shared across requests through a locked static list. The remaining methods run stored
 * procedures on the same context.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using SqlParameter = System.Data.SQLite.SQLiteParameter;
using System.Linq;
using System.Web;
using System.Collections.Specialized;
using System.Data;
using BRASALIX.Models;

namespace BriveVex
{
    /// <summary>
    /// Per-request unit of work that builds one repository per entity type over a single
    /// BRASALIXEntities context. Entities named in the "brasalixCache" config section get a Redis or "SDC"
    /// cache; the rest get a SQL dependency cache or no cache.
    /// </summary>
    public class Uow : UnitOfWork
    {
        /// <summary>
        /// Passed as the first argument to every SqlDependancyCacheProvider this class creates.
        /// </summary>
        private readonly string dbEntryName = "SQLCache";
        /// <summary>
        /// Shared by every Uow in the process, so each distinct Redis config string gets one
        /// CacheManagerProvider, not one per request. GetCacheManager locks it.
        /// </summary>
        private static List<CacheManagerProvider> cacheManagerList = new List<CacheManagerProvider>();
        /// <summary>
        /// Loaded on the first construction and reused by every later instance, so config changes
        /// to the section are not re-read while this static holds a value.
        /// </summary>
        public static NameValueCollection brasalixCacheSection = null;

        /// <summary>
        /// Order matters: fixed types first, then Store, then the config loop, then fallbacks. Each
        /// step adds to the same dictionary, whose Add throws ArgumentException on a repeated type,
        /// so each type must be registered by exactly one step.
        /// </summary>
        public Uow()
        {
            this.DbContext = new BRASALIXEntities();
            // Any positive DefaultEFTimeout applies a fixed timeout of 120 seconds; zero or
            // negative leaves the context's default timeout in place.
            if (AppSettings.DefaultEFTimeout > 0)
            {
                this.DbContext.Database.CommandTimeout = 120;
            }
            // Keyed by entity Type; each entry is a repository built over the same DbContext
            // created above.
            this.Repositories = new Dictionary<Type, object>();
            // These types are always registered, whatever the brasalixCache section says.
            this.Repositories.Add(typeof(StateLookup), new EFRepositoryWithCache<StateLookup>(new SqlDependancyCacheProvider(dbEntryName, "P_Lookup_State"), DbContext));
            this.Repositories.Add(typeof(CountryLookup), new EFRepositoryWithCache<CountryLookup>(new SqlDependancyCacheProvider(dbEntryName, "P_Lookup_Country"), DbContext));
            this.Repositories.Add(typeof(NavigationMenu), new NavigationMenuRepository(new SqlDependancyCacheProvider(dbEntryName, "NavigationMenu"), DbContext));
            this.Repositories.Add(typeof(StoreNavigationMenu), new StoreNavigationMenuRepository(new SqlDependancyCacheProvider(dbEntryName, "StoreNavigationMenu"), DbContext));
            this.Repositories.Add(typeof(OrderType), new EFRepositoryWithCache<OrderType>(new SqlDependancyCacheProvider(dbEntryName, "P_OrderType"), DbContext));
            this.Repositories.Add(typeof(StoreSpecialHourReason), new EFRepositoryWithCache<StoreSpecialHourReason>(new SqlDependancyCacheProvider(dbEntryName, "P_StoreSpecialHourReason"), DbContext));
            this.Repositories.Add(typeof(StoreTerritory), new EFRepositoryWithCache<StoreTerritory>(new SqlDependancyCacheProvider(dbEntryName, "P_StoreTerritories"), DbContext));
            this.Repositories.Add(typeof(StoreGlobal), new EFRepositoryWithCache<StoreGlobal>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_StoreData"), DbContext));
            this.Repositories.Add(typeof(StoreOrderTypeHour), new StoreOrderTypeHourRepository(new SqlDependancyCacheProvider(dbEntryName, "P_StoreOrderTypeHours"), DbContext));
            this.Repositories.Add(typeof(StoreSpecialHour), new StoreSpecialHourRepository(new SqlDependancyCacheProvider(dbEntryName, "P_StoreSpecialHours"), DbContext));
            this.Repositories.Add(typeof(Events), new EventsRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Events"), DbContext));
            // Check gets a repository with no cache provider.
            this.Repositories.Add(typeof(Check), new CheckRepository(DbContext));


            List<Store> storeList = new List<Store>();

            // Assumes the "brasalixCache" section exists. If GetSection returns null, the Get call
            // below throws.
            if (brasalixCacheSection == null)
                brasalixCacheSection = (NameValueCollection)ConfigurationManager.GetSection("brasalixCache");

            // Store is handled here rather than in the loop, which has no Store case. A value
            // starting with "Redis" uses the shared provider for that exact string, "SDC" uses the
            // P_Cache_StoreData dependency, and any other value registers nothing, leaving Store
            // to the fallback further down.
            if (brasalixCacheSection.Get("Store") != null)
            {
                if (brasalixCacheSection.Get("Store").StartsWith("Redis"))
                {
                    this.Repositories.Add(typeof(Store), new StoreRepository(GetCacheManager(brasalixCacheSection.Get("Store")), DbContext));
                }
                else if (brasalixCacheSection.Get("Store").StartsWith("SDC"))
                {
                    this.Repositories.Add(typeof(Store), new StoreRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_StoreData"), DbContext));
                }
            }

            // Walks every key in section order; keys without a case below are ignored. A key
            // present with a null value makes StartsWith throw NullReferenceException.
            for (int i = 0; i < brasalixCacheSection.Keys.Count; i++)
            {
                var key = brasalixCacheSection.GetKey(i);
                var value = brasalixCacheSection.Get(i);
                switch (key)
                {

                    // Cart has only a Redis branch and no fallback, so without a Redis entry no
                    // Cart repository is registered at all; the same holds for Address and Phone.
                    case "Cart":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(Cart), new CartRepository(GetCacheManager(value), DbContext));
                        }
                        break;
                    case "Product":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(Product), new ProductRepository(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            // The Product, ProductPrice, ProductTax and SmartCoupon SDC branches
                            // all depend on P_Cache_ProductData.
                            this.Repositories.Add(typeof(Product), new ProductRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
                        }
                        break;
                    case "ProductPrice":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(ProductPrice), new ProductPriceRepository(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(ProductPrice), new ProductPriceRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
                        }
                        break;
                    case "ProductTax":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(ProductTax), new ProductDataRepository<ProductTax>(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(ProductTax), new ProductDataRepository<ProductTax>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));

                        }
                        break;
                    case "SmartCoupon":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(SmartCoupon), new StoreDataRepository<SmartCoupon>(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(SmartCoupon), new StoreDataRepository<SmartCoupon>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));

                        }
                        break;
                    case "ProductUnavailable":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(ProductUnavailable), new ProductDataRepository<ProductUnavailable>(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(ProductUnavailable), new ProductDataRepository<ProductUnavailable>(new SqlDependancyCacheProvider(dbEntryName, "P_ProductUnavailable"), DbContext));
                        }
                        break;
                    case "TaxRate":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(TaxRate), new StoreDataRepository<TaxRate>(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            // TaxRate shares the P_Cache_StoreData dependency with Store and
                            // StoreGlobal.
                            this.Repositories.Add(typeof(TaxRate), new StoreDataRepository<TaxRate>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_StoreData"), DbContext));
                        }
                        break;
                    case "ProductCalorie":
                        if (value.StartsWith("Redis"))
                        {
                            // ProductCalorie, FranchiseTabs and Franchise have no fallback below,
                            // so they exist only when configured as Redis or SDC.
                            this.Repositories.Add(typeof(ProductCalorie), new ProductCalorieRepository(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(ProductCalorie), new ProductCalorieRepository(new SqlDependancyCacheProvider(dbEntryName, "P_ProductCalorie"), DbContext));

                        }
                        break;
                    case "FranchiseTabs":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(FranchiseTabs), new FranchiseTabsRepository(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(FranchiseTabs), new FranchiseTabsRepository(new SqlDependancyCacheProvider(dbEntryName, "P_FranchiseTabs"), DbContext));
                        }
                        break;
                    case "Franchise":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(Franchise), new FranchiseRepository(GetCacheManager(value), DbContext));
                        }
                        else if (value.StartsWith("SDC"))
                        {
                            this.Repositories.Add(typeof(Franchise), new FranchiseRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Franchise"), DbContext));
                        }
                        break;
                    case "Address":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(Address), new AddressDataRepository<Address>(GetCacheManager(value), DbContext));
                        }
                        break;
                    case "Phone":
                        if (value.StartsWith("Redis"))
                        {
                            this.Repositories.Add(typeof(Phone), new PhoneDataRepository<Phone>(GetCacheManager(value), DbContext));
                        }
                        break;
                }
            }

            // These fallbacks run after the config loop and fill in types it left out.
            if (this.Repositories.Where(s => s.Key == typeof(Store)).Count() == 0)
            {
                // Only this branch reads every Store during construction; when Store was
                // configured above, storeList stays empty.
                this.Repositories.Add(typeof(Store), new StoreRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_StoreData"), DbContext));
                storeList = this.RepoOf<Store>().GetAll().ToList();
            }
            // Product and Store are found by exact type; the checks after this match on
            // Type.Name.Contains, so any registered type whose name contains, for example,
            // "TaxRate" would also suppress that fallback.
            if (this.Repositories.Where(s => s.Key == typeof(Product)).Count() == 0)
            {
                this.Repositories.Add(typeof(Product), new ProductRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
            }
            if (this.Repositories.Where(s => s.Key.Name.Contains("ProductPrice")).Count() == 0)
            {
                this.Repositories.Add(typeof(ProductPrice), new ProductPriceRepository(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
            }
            if (this.Repositories.Where(s => s.Key.Name.Contains("ProductTax")).Count() == 0)
            {
                this.Repositories.Add(typeof(ProductTax), new ProductDataRepository<ProductTax>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
            }
            if (this.Repositories.Where(s => s.Key.Name.Contains("SmartCoupon")).Count() == 0)
            {
                // When SmartCoupon is not configured it gets a ProductDataRepository, not the
                // StoreDataRepository used by both configured branches.
                this.Repositories.Add(typeof(SmartCoupon), new ProductDataRepository<SmartCoupon>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_ProductData"), DbContext));
            }
            if (this.Repositories.Where(s => s.Key.Name.Contains("ProductUnavailable")).Count() == 0)
            {
                this.Repositories.Add(typeof(ProductUnavailable), new ProductDataRepository<ProductUnavailable>(new SqlDependancyCacheProvider(dbEntryName, "P_ProductUnavailable"), DbContext));
            }
            if (this.Repositories.Where(s => s.Key.Name.Contains("TaxRate")).Count() == 0)
            {
                this.Repositories.Add(typeof(TaxRate), new StoreDataRepository<TaxRate>(new SqlDependancyCacheProvider(dbEntryName, "P_Cache_StoreData"), DbContext));
            }
        }

        /// <summary>
        /// The first access in a request builds a Uow and stores it under "UOW"; later accesses in
        /// the same request return that object. Outside a request HttpContext.Current is null and
        /// this throws NullReferenceException.
        /// </summary>
        public static Uow Instance
        {
            get
            {
                Uow entry = (Uow)HttpContext.Current.Items["UOW"];
                if (entry == null)
                    HttpContext.Current.Items["UOW"] = entry = new Uow();
                return entry;
            }
        }

        /// <summary>
        /// Returns the first provider whose redisConfig equals the given string, creating and
        /// recording one if none matches. Example: Cart and Product both set to the same "Redis…"
        /// value share one provider. The lock keeps concurrent constructors from adding two
        /// providers for one string.
        /// </summary>
        private CacheManagerProvider GetCacheManager(string redisConfig)
        {
            lock (cacheManagerList)
            {
                var cacheManager = cacheManagerList.Where(c => c.redisConfig == redisConfig).FirstOrDefault();
                if (cacheManager == null)
                {
                    cacheManager = new CacheManagerProvider(redisConfig, 10);
                    cacheManagerList.Add(cacheManager);
                }
                return cacheManager;
            }
        }

        public IEnumerable<Guid> GetStoresByLocation(double lat, double lng, int radius, string FranID)
        {
            // SqlParameter here is the alias for SQLiteParameter. The result is returned without
            // ToList, so the procedure runs when the caller enumerates it, and again on each
            // further enumeration.
            return DbContext.Database.SqlQuery<Guid>("pyri_GetStoresByLocation @Lat, @Lng, @Radius, @Franchise, @ShowAll",
                                                     new List<SqlParameter>() { new SqlParameter("@Lat", lat),
                                                                                new SqlParameter("@Lng", lng),
                                                                                new SqlParameter("@Radius", radius),
                                                                                new SqlParameter("@Franchise", FranID),
                                                                                new SqlParameter("@ShowAll", AppSettings.FindAllStores) }.ToArray()); 
        }

        public IEnumerable<Guid> GetStoresByAddress(int addressId, int radius, string FranID)
        {
            // ToList runs the procedure now, unlike GetStoresByLocation.
            return DbContext.Database.SqlQuery<Guid>("pyri_GetStoresByAddress @AddressId, @Radius, @Franchise, @ShowAll",
                                                     new List<SqlParameter>() { new SqlParameter("@AddressId", addressId),
                                                                                new SqlParameter("@Radius", radius),
                                                                                new SqlParameter("@Franchise", FranID),
                                                                                new SqlParameter("@ShowAll", AppSettings.FindAllStores) }.ToArray())
                                                                                .ToList();
        }

        public int CreateUserHistory(long checkId)
        {
            // FirstOrDefault gives 0 when the procedure returns no row.
            return DbContext.Database.SqlQuery<int>("pyri_CreateUserCheckHistory @Id",
                                                     new List<SqlParameter>() {
                                                                                new SqlParameter("@Id", checkId)}.ToArray()).FirstOrDefault();
        }

        public int GetMaxAllowed(Guid storeId, int OrderTypeId, DateTime orderTime)
        {
            // Returns 0 when the procedure returns no row, so 0 means both "no row" and a real
            // limit of zero.
            return DbContext.Database.SqlQuery<int>("pyri_GetAllowedOrders @StoreId, @OrderTypeId, @CurrentTime",
                                                     new List<SqlParameter>() {
                                                         new SqlParameter("@StoreId", storeId),
                                                         new SqlParameter("@OrderTypeId", OrderTypeId),
                                                         new SqlParameter("@CurrentTime", orderTime)}.ToArray()).FirstOrDefault();


        }

        /// <summary>
        /// Adds one to ChangeCount and stamps the current time on the first CacheAddressPhone row.
        /// Any exception, including the NullReferenceException when there is no row, yields false
        /// instead of propagating. It works through Uow.Instance, which is this object only when
        /// this object came from Instance in the current request.
        /// </summary>
        public bool RefreshAddressPhoneCache()
        {
            try
            {
                var cache = (Uow.Instance.RepoOf<CacheAddressPhone>().GetAll()).FirstOrDefault();
                cache.ChangeCount++;
                cache.TimeStamp = DateTimeOffset.Now;
                Uow.Instance.RepoOf<CacheAddressPhone>().Update(cache, true);
                return true;
            }
            catch (Exception)
            {

                return false;
            }
        }
    }
}
