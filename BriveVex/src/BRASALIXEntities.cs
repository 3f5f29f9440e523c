/*
 * Entity Framework 6 context that exposes each mapped entity as a DbSet property, so queries and
 * saves for all of these tables go through one BRASALIXEntities instance. Construction and base
 * model setup come from BRASALIXEntitiesBase. When EF builds the model, OnModelCreating applies
 * the base configuration first and then adds a decimal precision rule for MovieCheckItem.Tax.
 */
using System.Data.Entity;
using BRASALIX.Models;
using EntityModel = BRASALIX.Models.EntityModel;

namespace BriveVex
{
    /// <summary>
    /// Silences the code-analysis rule on IDisposable implementation for this class; nothing here
    /// overrides Dispose, so disposal behaviour comes entirely from the base chain.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public class BRASALIXEntities : BRASALIXEntitiesBase
    {
        /// <summary>
        /// Adds no setup of its own; the connection and all other configuration come from the base
        /// constructor.
        /// </summary>
        public BRASALIXEntities() : base() { }

        /// <summary>
        /// EF discovers every public DbSet property and maps its type as an entity set. DbContext
        /// also assigns these setters during construction, so the sets are usable without explicit
        /// initialization.
        /// </summary>
        public DbSet<UserProfile> UserProfiles { get; set; }
        public DbSet<Address> Addresses { get; set; }
        public DbSet<AddressGeoData> AddressGeoData { get; set; }
        public DbSet<Phone> Phones { get; set; }
        public DbSet<OrderType> OrderTypes { get; set; }
        public DbSet<StoreOrderTypeHour> StoreOrderTypeHours { get; set; }
        public DbSet<StoreSpecialHour> StoreSpecialHours { get; set; }
        public DbSet<StoreSpecialHourReason> StoreSpecialHourReason { get; set; }
        public DbSet<Store> Stores { get; set; }
        public DbSet<UserInStore> UserInStores { get; set; }
        public DbSet<StoreTerritory> StoreTerritories { get; set; }
        public DbSet<Check> Checks { get; set; }
        public DbSet<CheckSource> CheckSources { get; set; }
        public DbSet<CheckItem> CheckItems { get; set; }
        public DbSet<CheckTime> CheckTimes { get; set; }
        public DbSet<CheckMedia> CheckMedias { get; set; }
        public DbSet<Cart> Carts { get; set; }
        public DbSet<CountryLookup> Countries { get; set; }
        public DbSet<StateLookup> States { get; set; }
        public DbSet<SmartCoupon> SmartCoupons { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<ProductPrice> ProductPrices { get; set; }
        public DbSet<ProductTax> ProductTaxs { get; set; }
        public DbSet<ProductCalorie> ProductCalories { get; set; }
        public DbSet<TaxRate> TaxRates { get; set; }
        public DbSet<ProductUnavailable> UnavailableProducts { get; set; }
        public DbSet<CouponPluRange> CouponPluRanges { get; set; }
        public DbSet<StoreGlobal> StoreGlobals { get; set; }
        public DbSet<ActionQueue> ActionQueues { get; set; }
        public DbSet<UserCouponHistory> UserCouponHistories { get; set; }
        public DbSet<NavigationMenu> NavigationMenus { get; set; }
        public DbSet<StoreNavigationMenu> StoreNavigationMenu { get; set; }
        public DbSet<MarketingUser> MarketingUsers { get; set; }
        public DbSet<Employee> Employees { get; set; }
        /// <summary>
        /// Fully qualified because these types sit in the EntityModel namespace rather than
        /// BRASALIX.Models.
        /// </summary>
        public DbSet<EntityModel.EmailMarketing.UserStat> UserStats { get; set; }
        public DbSet<CacheAddressPhone> CacheAddressPhones { get; set; }
        public DbSet<UserPaymentToken> UserPaymentToken { get; set; }
        public DbSet<OrderHistory> OrderHistory { get; set; }
        public DbSet<OrderHistoryItem> OrderHistoryItems { get; set; }
        public DbSet<GiftCardDenomination> GiftCardDenominations { get; set; }
        public DbSet<ContactData> ContactDatas { get; set; }
        public DbSet<FranchiseTabs> FranchiseTabs { get; set; }
        public DbSet<EntityModel.EmailMarketing.Campaign> Campaigns { get; set; }
        public DbSet<CCLog> CCLogs { get; set; }
        public DbSet<StoreTimeSlotValues> StoreTimeSlotValues { get; set; }
        /// <summary>
        /// EF calls this while building the model, letting this context add mappings on top of
        /// those the base class defines.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The base configuration must run first; if this call were removed, whatever mappings
            // the base class sets would be lost.
            base.OnModelCreating(modelBuilder);
            // Stores Tax as decimal(18,3) instead of EF6's default (18,2), so a tax of 0.125 keeps
            // its third digit. MovieCheckItem has no DbSet here, but Entity<MovieCheckItem>()
            // still adds it to the model.
            modelBuilder.Entity<MovieCheckItem>().Property(c => c.Tax).HasPrecision(18, 3);
        }

        /// <summary>
        /// DbSets declared after the method are discovered just the same, because EF reflects over
        /// all public DbSet properties regardless of their position.
        /// </summary>
        public DbSet<GiftCards> GiftCards { get; set; }
        public DbSet<CateringEvent> CateringEvent { get; set; }

        public DbSet<StoreCatering> StoreCatering { get; set; }
        public DbSet<Events> Events { get; set; }
        public DbSet<EventDates> EventDates { get; set; }

        public DbSet<FranchiseSetting> FranchiseSettings { get; set; }
        public DbSet<FranchiseResource> FranchiseResources { get; set; }

        public DbSet<EntityModel.DriverLocation> DriverLocations { get; set; }
        public DbSet<EntityModel.FCMTokenDevice> FCMTokenDevices { get; set; }
        public DbSet<EntityModel.PaymentProcessorResource> PaymentProcessorResources { get; set; }
        public DbSet<EntityModel.OneTimeUsePromoCode> OneTimeUsePromoCode { get; set; }
        public DbSet<EntityModel.FormControls> FormControls { get; set; }
        public DbSet<EntityModel.FormScreenHeader> FormScreenHeader { get; set; }
        public DbSet<EntityModel.FormScreenBody> FormScreenBody { get; set; }
    }
}
