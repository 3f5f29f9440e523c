/*
 * Loads Store records through Entity Framework and keeps them in a cache. It can fetch one store
 * by Guid or by store number, or fetch the set of stores that GetAllFromDB selects. Single-store
 * lookups check the cache under a key built from the type name and the identifier. On a miss they
 * take a lock, check again, then call the private Get, which picks a Guid or store-number query
 * with eager includes and hands the row to TransformStore. TransformStore builds a new Store,
 * trims special hours to a date window, and re-reads related objects, addresses and order-type
 * hours as fresh copies. GetAll caches a materialized list, and any exception in a cached path
 * falls back to an uncached database read.
 */
using BRASALIX.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// Relies on the base class for Cache, for the predicate-taking Get that returns a composable
    /// query, and for the overridable GetById, GetAll and GetAllFromDB members.
    /// </summary>
    public class StoreRepository : EFRepositoryWithCache<Store>
    {
        /// <summary>
        /// Shared by both GetById overloads and GetAll, so a cache miss in one waits for a miss
        /// being loaded by another. The lock is per instance, so two StoreRepository objects do not
        /// exclude each other.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Passes both dependencies straight to the base. When Cache is null, every public lookup
        /// below reads the database directly.
        /// </summary>
        public StoreRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext) { }

        /// <summary>
        /// Gets the by identifier.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns></returns>
        public override Store GetById(Guid Id)
        {
            // Every exception thrown inside, whether from the cache or from the load, is
            // swallowed, and the store is read again straight from the database without caching.
            try
            {
                if (Cache != null)
                {
                    // The key is the type name, an underscore and the Guid in its default
                    // lowercase hyphenated form. This overload and the string overload therefore
                    // share an entry only when the string is passed in exactly that form.
                    var cachekeyname = typeof(Store).Name + "_" + Id.ToString();
                    // The as cast turns an entry of another type into null, which is handled as a
                    // miss.
                    var entityFromCache = Cache.Get(cachekeyname) as Store;
                    if (entityFromCache == null)
                    {
                        // Double-checked locking: the cache is read again under the lock, so
                        // threads that waited while another thread loaded the store take its
                        // cached result instead of querying again.
                        lock (lockObject)
                        {
                            if (Cache.Get(cachekeyname) == null)
                            {
                                // Goes through the private Get, so the Guid text is parsed back
                                // and the id query is used.
                                var entityFromDB = this.Get(Id.ToString());
                                // The master store must resolve even without a row: when its row
                                // is missing, a bare Store carrying only its id is substituted and
                                // cached.
                                if (Id == AppSettings.MasterStoreID && entityFromDB == null)
                                {
                                    entityFromDB = new Store
                                    {
                                        id = Id
                                    };
                                }
                                entityFromCache = entityFromDB;
                                // The result is stored even when it is null because no store
                                // matched.
                                Cache.Set(cachekeyname, entityFromCache, 1440, true);
                            }
                            else
                                entityFromCache = Cache.Get(cachekeyname) as Store;
                        }
                    }
                    // Null here means no store matched the Guid and it was not the master store.
                    return entityFromCache;
                }
                else
                {
                    // Without a cache, each call runs the full query and transformation.
                    return Get(Id.ToString());
                }
            }
            catch (Exception)
            {
                // A second failure here is not caught and reaches the caller.
                return Get(Id.ToString());
            }
        }

        /// <summary>
        /// Gets the by identifier.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns></returns>
        public override Store GetById(string Id)
        {
            try
            {
                if (Cache != null)
                {
                    // The key uses the identifier exactly as passed, so a store number, the Guid
                    // text and differently cased Guid text each get their own entry for the same
                    // store. A null Id throws on ToString, lands in the catch, and is then queried
                    // as a null store number.
                    var cachekeyname = typeof(Store).Name + "_" + Id.ToString();
                    var entityFromCache = Cache.Get(cachekeyname) as Store;
                    if (entityFromCache == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(cachekeyname) == null)
                            {
                                // The private Get decides whether Id is a Guid or a store number.
                                var entityFromDB = this.Get(Id);
                                // The match against the master Guid ignores case but expects the
                                // default hyphenated format. A braced form such as "{...}" does
                                // not match here, even though the private Get would still parse it
                                // as a Guid.
                                if (Id.ToLower() == AppSettings.MasterStoreID.ToString().ToLower() && entityFromDB == null)
                                {
                                    // The placeholder takes the configured Guid rather than the
                                    // string, so its id is a real Guid whatever casing was passed.
                                    entityFromDB = new Store
                                    {
                                        id = AppSettings.MasterStoreID
                                    };
                                }
                                entityFromCache = entityFromDB;
                                // Stored under the raw-string key, so this entry is kept apart
                                // from the one the Guid overload writes.
                                Cache.Set(cachekeyname, entityFromCache, 1440, true);
                            }
                            else
                                entityFromCache = Cache.Get(cachekeyname) as Store;
                        }
                    }
                    return entityFromCache;
                }
                else
                {
                    return Get(Id);
                }
            }
            catch (Exception)
            {
                // An exception here is not caught and reaches the caller.
                return Get(Id);
            }

        }

        /// <summary>
        /// Gets the specified identifier.
        /// </summary>
        /// <param name="Id">The identifier.</param>
        /// <returns></returns>
        private Store Get(string Id)
        {
            // Any text Guid.TryParse accepts, including braced or uppercase forms, is treated as a
            // store id. Anything else, including null or empty, is matched against StoreNumber.
            Guid storeGuid;
            bool isStoreIdGuid = Guid.TryParse(Id, out storeGuid);

            // Both branches apply the same eager includes and differ only in the filter.
            // FirstOrDefault yields null when nothing matches, and with a duplicated store number
            // the first row the database returns wins, since no order is given.
            var dbStore = isStoreIdGuid ? this.Get(s => s.id == storeGuid)
                                            .Include(s => s.Owner)
                                            .Include(s => s.Franchise)
                                            .Include(s => s.OnlineCreditProcessor)
                                            .Include(s => s.OnlineGiftProcessor)
                                            .Include(s => s.GoogleConversionTracking)
                                            .Include(s => s.PaymentProcessors)
                                            .Include(s => s.StoreTables)
                                            .Include(s => s.Addresses.Select(o => o.Location))
                                            .Include(s => s.StoreOrderTypeHours.Select(o => o.OrderType))
                                            .Include(s => s.StoreOrderTypeHours.Select(o => o.DeliveryProcessors))
                                            .Include(s => s.StoreSpecialHours.Select(o => o.OrderType))
                                            .Include(s => s.StoreSpecialHours.Select(o => o.Reason))
                                            .FirstOrDefault() :
                                        this.Get(s => s.StoreNumber == Id)
                                            .Include(s => s.Owner)
                                            .Include(s => s.Franchise)
                                            .Include(s => s.OnlineCreditProcessor)
                                            .Include(s => s.OnlineGiftProcessor)
                                            .Include(s => s.GoogleConversionTracking)
                                            .Include(s => s.PaymentProcessors)
                                            .Include(s => s.StoreTables)
                                            .Include(s => s.Addresses.Select(o => o.Location))
                                            .Include(s => s.StoreOrderTypeHours.Select(o => o.OrderType))
                                            .Include(s => s.StoreOrderTypeHours.Select(o => o.DeliveryProcessors))
                                            .Include(s => s.StoreSpecialHours.Select(o => o.OrderType))
                                            .Include(s => s.StoreSpecialHours.Select(o => o.Reason))
                                            .FirstOrDefault();
            // The caller receives the new Store built by TransformStore, or null, never the entity
            // this query loaded.
            return TransformStore(dbStore);
        }

        /// <summary>
        /// Transforms the store.
        /// </summary>
        /// <param name="dbStore">The database store.</param>
        /// <returns></returns>
        private Store TransformStore(Store dbStore)
        {
            // Stays null, and is returned as null, for a missing row or for one whose id is the
            // empty Guid.
            Store store = null;
            // Special hours are kept from yesterday through fourteen days ahead, both at midnight.
            // Run on the 10th, the window is the 9th at 00:00 up to and including the 24th at
            // 00:00.
            DateTime startDate = DateTime.Today.Date.AddDays(-1);
            DateTime endDate = DateTime.Today.Date.AddDays(14);

            if (dbStore != null && dbStore.id != Guid.Empty)
            {
                Guid id = dbStore.id;
                // Copies the scalar columns and the eagerly loaded navigations into a new
                // instance. Special hours are filtered in memory over the included collection.
                // Addresses is not set here and is filled only further down.
                store = new Store
                {
                    id = dbStore.id,
                    GroupMasterStoreID = dbStore.GroupMasterStoreID,
                    StoreNumber = dbStore.StoreNumber,
                    FranchiseId = dbStore.FranchiseId,
                    OwnerId = dbStore.OwnerId,
                    SupervisorName = dbStore.SupervisorName,
                    ManagerName = dbStore.ManagerName,
                    PhoneNumber = dbStore.PhoneNumber,
                    TimeZone = dbStore.TimeZone,
                    TeamSupportAPI = dbStore.TeamSupportAPI,
                    TeamSupportOrgID = dbStore.TeamSupportOrgID,
                    Payment_MerchantId = dbStore.Payment_MerchantId,
                    Payment_Password = dbStore.Payment_Password,
                    Active = dbStore.Active,
                    OnlineActive = dbStore.OnlineActive,
                    UseDigitale = dbStore.UseDigitale,
                    AllowDownload = dbStore.AllowDownload,
                    CouponPauseTime = dbStore.CouponPauseTime,
                    CouponRotateSpeed = dbStore.CouponRotateSpeed,
                    OnlineCreditProcessorId = dbStore.OnlineCreditProcessorId,
                    OnlineGiftProcessorId = dbStore.OnlineGiftProcessorId,
                    OnlineCreditMerchantId = dbStore.OnlineCreditMerchantId,
                    OnlineGiftMerchantId = dbStore.OnlineGiftMerchantId,
                    OnlineCreditLogin = dbStore.OnlineCreditLogin,
                    OnlineGiftLogin = dbStore.OnlineGiftLogin,
                    PolldayStart = dbStore.PolldayStart,
                    PolldayEnd = dbStore.PolldayEnd,
                    PollSendCustomers = dbStore.PollSendCustomers,
                    LastConversionDate = dbStore.LastConversionDate,
                    WarningEmailSent = dbStore.WarningEmailSent,
                    OrderCCEmails = dbStore.OrderCCEmails,
                    GoogleConversionTrackingId = dbStore.GoogleConversionTrackingId,
                    AllowUploadOldCheck = dbStore.AllowUploadOldCheck,
                    AllowUploadCustomer = dbStore.AllowUploadCustomer,
                    AllowPyriPath = dbStore.AllowPyriPath,
                    RequireCVV = dbStore.RequireCVV,
                    RequireZip = dbStore.RequireZip,
                    AllowAuthOnMismatch = dbStore.AllowAuthOnMismatch,
                    City = dbStore.City,
                    State = dbStore.State,
                    description = dbStore.description,
                    nofuturedays = dbStore.nofuturedays,
                    BoostCost = dbStore.BoostCost,
                    LaborRules = dbStore.LaborRules,
                    FV_RM_Email = dbStore.FV_RM_Email,
                    FV_DM_Email = dbStore.FV_DM_Email,
                    FV_History = dbStore.FV_History,
                    Tags = dbStore.Tags,
                    AlwaysSendOrderConfirmation = dbStore.AlwaysSendOrderConfirmation,
                    NickName = dbStore.NickName,
                    ExternalUrl = dbStore.ExternalUrl,
                    PaymentMethod = dbStore.PaymentMethod,
                    ShowBillingAddress = dbStore.ShowBillingAddress,
                    AcceptorID = dbStore.AcceptorID,
                    HeartLandPublicKey = dbStore.HeartLandPublicKey,
                    HeartLandPrivateKey = dbStore.HeartLandPrivateKey,
                    ClearentPublicKey = dbStore.ClearentPublicKey,
                    ClearentPrivateKey = dbStore.ClearentPrivateKey,
                    CCServiceFee = dbStore.CCServiceFee,
                    IsFlatFee = dbStore.IsFlatFee,
                    CheckStore = dbStore.CheckStore,
                    CurbSide = dbStore.CurbSide,
                    AddProdModPlu = dbStore.AddProdModPlu,
                    ApplyTradePrice = dbStore.ApplyTradePrice,
                    ShowCalorie = dbStore.ShowCalorie,
                    MaxCoupons = dbStore.MaxCoupons,
                    DuplicateOrderTimeout = dbStore.DuplicateOrderTimeout,
                    MultiTokenOffSetDays = dbStore.MultiTokenOffSetDays,
                    RedirectToParent = dbStore.RedirectToParent,
                    StoreOrderTypeHours = dbStore.StoreOrderTypeHours,
                    StoreSpecialHours = dbStore.StoreSpecialHours.Where(q => q.Date >= startDate && q.Date <= endDate).ToList(),
                    Franchise = dbStore.Franchise,
                    OnlineCreditProcessor = dbStore.OnlineCreditProcessor,
                    OnlineGiftProcessor = dbStore.OnlineGiftProcessor,
                    GoogleConversionTracking = dbStore.GoogleConversionTracking,
                    StoreTables = dbStore.StoreTables,
                    PaymentProcessors = dbStore.PaymentProcessors,
                };

                // From here, each related object and collection is read again by its own database
                // query restricted to this store's id.
                if (store != null)
                {
                    // Overwrites the Franchise copied above with one re-read and matched on
                    // FranchiseId. It becomes null when the store has no matching franchise.
                    store.Franchise = Get(s => s.id == id)
                                               .Select(s => s.Franchise)
                                               .Where(s => s.id == store.FranchiseId)
                                               .FirstOrDefault();
                    // Same pattern as the franchise: the credit processor, gift processor and
                    // conversion-tracking row are each re-read by their foreign key and set to
                    // null when not found.
                    store.OnlineCreditProcessor = Get(s => s.id == id)
                                                .Select(s => s.OnlineCreditProcessor)
                                                .Where(s => s.id == store.OnlineCreditProcessorId)
                                                .FirstOrDefault();
                    store.OnlineGiftProcessor = Get(s => s.id == id)
                                                .Select(s => s.OnlineGiftProcessor)
                                                .Where(k => k.id == store.OnlineGiftProcessorId)
                                                .FirstOrDefault();
                    store.GoogleConversionTracking = Get(s => s.id == id)
                                                .Select(s => s.GoogleConversionTracking)
                                                .Where(k => k.id == store.GoogleConversionTrackingId)
                                                .FirstOrDefault();
                    var storeSpecialHours = Get(s => s.id == id)
                        .Select(s => s.StoreSpecialHours.Where(q => q.storeId == id && q.Date >= startDate && q.Date <= endDate).ToList()).ToList();

                    // ToList yields one inner sequence per matching store row, and only the first
                    // is used below. An empty outer list means the store row was not found on this
                    // second read.
                    var storeOrderTypeHours = Get(s => s.id == id)
                                                .Select(s => s.StoreOrderTypeHours.Where(q => q.StoreId == id)).ToList();

                    // Only addresses with Type "Store" and a null UserId are kept. Other addresses
                    // linked to the store are left out of the result.
                    var addresses = Get(s => s.id == id)
                        .Select(s => s.Addresses.Where(q => q.StoreId == id && q.Type == "Store" && q.UserId == null)).ToList();
                    
                    // When the store row was found, Addresses becomes a list of field-by-field
                    // copies. Otherwise it keeps whatever a new Store has by default.
                    if (addresses.Count > 0)
                    {
                        store.Addresses = new List<Address>();
                        foreach (var address in addresses[0])
                        {
                            Address storeAddress = new Address
                            {
                                id = address.id,
                                UserId = address.UserId,
                                StoreId = address.StoreId,
                                Type = address.Type,
                                Nickname = address.Nickname,
                                NotActive = address.NotActive,
                                Street = address.Street,
                                Street2 = address.Street2,
                                SuiteApt = address.SuiteApt,
                                RoomNumber = address.RoomNumber,
                                Zip = address.Zip,
                                City = address.City,
                                State = address.State,
                                Country = address.Country,
                                PrivateInst = address.PrivateInst,
                                DriverInst = address.DriverInst,
                                Sector = address.Sector,
                                LastUpdatedOn = address.LastUpdatedOn,
                                IsDefaultAddress = address.IsDefaultAddress
                            };

                            // Geodata is copied only when present, and only AddressId, Lat and Lng
                            // are carried over. An address without it keeps a null Location.
                            if (address.Location != null)
                            {
                                storeAddress.Location = new AddressGeoData
                                {
                                    AddressId = address.Location.AddressId,
                                    Lat = address.Location.Lat,
                                    Lng = address.Location.Lng
                                };
                            }
                            store.Addresses.Add(storeAddress);
                        }
                    }

                    // Skipped when the store row was not found on this read, which leaves the
                    // order-type hours assigned in the initializer.
                    if (storeOrderTypeHours.Count > 0)
                    {
                        var storeOrderTypeHourList = new List<StoreOrderTypeHour>();

                        // Each hour row is copied field by field. OrderType and DeliveryProcessors
                        // first receive the loaded objects and are swapped for fresh copies just
                        // below when present.
                        foreach (var storeOrderType in storeOrderTypeHours[0])
                        {
                            StoreOrderTypeHour storeOrderTypeHour = new StoreOrderTypeHour
                            {
                                DeliveryCharge = storeOrderType.DeliveryCharge,
                                DormeRenStore = storeOrderType.DormeRenStore,
                                FriClose = storeOrderType.FriClose,
                                FriCloseOffset = storeOrderType.FriCloseOffset,
                                FriOpen = storeOrderType.FriOpen,
                                FriOpenOffset = storeOrderType.FriOpenOffset,
                                FvClose = storeOrderType.FvClose,
                                FvOffset = storeOrderType.FvOffset,
                                FvOpen = storeOrderType.FvOpen,
                                MinOrder = storeOrderType.MinOrder,
                                MonClose = storeOrderType.MonClose,
                                MonCloseOffset = storeOrderType.MonCloseOffset,
                                MonOpen = storeOrderType.MonOpen,
                                MonOpenOffset = storeOrderType.MonOpenOffset,
                                OnlineCashLimit = storeOrderType.OnlineCashLimit,
                                OnlineCreditCardOnly = storeOrderType.OnlineCreditCardOnly,
                                OrderType = storeOrderType.OrderType,
                                OrderTypeId = storeOrderType.OrderTypeId,
                                SatClose = storeOrderType.SatClose,
                                SatCloseOffset = storeOrderType.SatCloseOffset,
                                SatOpen = storeOrderType.SatOpen,
                                SatOpenOffset = storeOrderType.SatOpenOffset,
                                ServiceTime = storeOrderType.ServiceTime,
                                ServiceTimeInMins = storeOrderType.ServiceTimeInMins,
                                StoreId = storeOrderType.StoreId,
                                SunClose = storeOrderType.SunClose,
                                SunCloseOffset = storeOrderType.SunCloseOffset,
                                SunOpen = storeOrderType.SunOpen,
                                SunOpenOffset = storeOrderType.SunOpenOffset,
                                TaxRate = storeOrderType.TaxRate,
                                ThuClose = storeOrderType.ThuClose,
                                ThuCloseOffset = storeOrderType.ThuCloseOffset,
                                ThuOpen = storeOrderType.ThuOpen,
                                ThuOpenOffset = storeOrderType.ThuOpenOffset,
                                TueClose = storeOrderType.TueClose,
                                TueCloseOffset = storeOrderType.TueCloseOffset,
                                TueOpen = storeOrderType.TueOpen,
                                TueOpenOffset = storeOrderType.TueOpenOffset,
                                WedClose = storeOrderType.WedClose,
                                WedCloseOffset = storeOrderType.WedCloseOffset,
                                WedOpen = storeOrderType.WedOpen,
                                WedOpenOffset = storeOrderType.WedOpenOffset,
                                DeliveryProcessorId = storeOrderType.DeliveryProcessorId,
                                DeliveryProcessors = storeOrderType.DeliveryProcessors
                                
                            };
                            if (storeOrderType.OrderType != null)
                            {
                                // The copy carries only Id, both names, Sequence and WebOnly.
                                storeOrderTypeHour.OrderType = new OrderType()
                                {
                                    Id = storeOrderType.OrderType.Id,
                                    LongName = storeOrderType.OrderType.LongName,
                                    Name = storeOrderType.OrderType.Name,
                                    Sequence = storeOrderType.OrderType.Sequence,
                                    WebOnly = storeOrderType.OrderType.WebOnly
                                };
                            }
                            if (storeOrderType.DeliveryProcessors != null)
                            {
                                // Only Id, Name, BaseUrl and ProcessorTypeName are carried over to
                                // the new processor object.
                                storeOrderTypeHour.DeliveryProcessors = new DeliveryProcessors()
                                {
                                    Id = storeOrderType.DeliveryProcessors.Id,
                                    Name = storeOrderType.DeliveryProcessors.Name,
                                    BaseUrl = storeOrderType.DeliveryProcessors.BaseUrl,
                                    ProcessorTypeName = storeOrderType.DeliveryProcessors.ProcessorTypeName
                                };
                            }
                            storeOrderTypeHourList.Add(storeOrderTypeHour);
                        }
                        // The copies are collected in a separate list and then added into a new
                        // list assigned to the property.
                        store.StoreOrderTypeHours = new List<StoreOrderTypeHour>();
                        storeOrderTypeHourList.ForEach(item => store.StoreOrderTypeHours.Add(item));
                        // When the store has no order-type hours, one default-constructed
                        // StoreOrderTypeHour is inserted. A store found on this read therefore
                        // never comes back with an empty list.
                        if (storeOrderTypeHourList.Count == 0)
                        {
                            store.StoreOrderTypeHours.Add(new StoreOrderTypeHour());
                        }
                    }
                }
            }
            // Null for a missing or empty-id row, otherwise the assembled copy.
            return store;
        }

        /// <summary>
        /// Returns the stores selected by GetAllFromDB, from a cached list when a cache is present.
        /// </summary>
        public override IQueryable<Store> GetAll()
        {
            try
            {
                if (Cache != null)
                {
                    // The bare type name is the key, which cannot collide with the per-store keys
                    // that add an underscore and an id.
                    var cachekeyname = typeof(Store).Name;
                    var entityFromCache = Cache.Get(cachekeyname) as List<Store>;
                    if (entityFromCache == null)
                    {
                        lock (lockObject)
                        {
                            if (Cache.Get(cachekeyname) == null)
                            {
                                // ToList materializes the query, so the cached value is a list of
                                // loaded entities rather than a deferred query. These rows skip
                                // TransformStore, so no special-hours window or address filter
                                // applies to them.
                                entityFromCache = GetStoreWithNestedTables().ToList();
                                Cache.Set(cachekeyname, entityFromCache, 1440, true);
                            }
                            else
                                entityFromCache = Cache.Get(cachekeyname) as List<Store>;
                        }
                    }
                    // AsQueryable over the in-memory list means any further filtering by the
                    // caller runs as LINQ to Objects, not as SQL.
                    return entityFromCache.AsQueryable();
                }
                else
                {
                    // Without a cache, the caller gets the deferred database query and can compose
                    // further operators onto it.
                    return GetStoreWithNestedTables();
                }
            }
            catch (Exception)
            {
                // Returns the uncached query. Errors from running it surface only when the caller
                // enumerates the result.
                return GetStoreWithNestedTables();
            }
        }

        /// <summary>
        /// Gets the store with nested tables.
        /// </summary>
        /// <returns></returns>
        private IQueryable<Store> GetStoreWithNestedTables()
        {
            // Adds nothing of its own; the result is exactly the query from GetAllFromDB, with no
            // extra includes.
            return GetAllFromDB();
        }

        /// <summary>
        /// Gets all from database.
        /// </summary>
        /// <returns></returns>
        protected override IQueryable<Store> GetAllFromDB()
        {
            // Selects stores that are active, active online and have UseDigitale false. A store
            // failing any of the three is left out of GetAll and its cached list.
            return this.Get(s => s.Active == true && s.OnlineActive == true && s.UseDigitale == false);
        }
    }
}
