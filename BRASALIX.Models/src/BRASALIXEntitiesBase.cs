using System.Data.Entity;

namespace BRASALIX.Models
{
    /// <summary>
    /// The context on the "BRASALIXEntities" connection string, with the sets that the derived
    /// context does not declare.
    /// </summary>
    public class BRASALIXEntitiesBase : DbContext
    {
        public BRASALIXEntitiesBase() : base("name=BRASALIXEntities") { }

        public DbSet<Franchise> Franchises { get; set; }
        public DbSet<MediaType> MediaTypes { get; set; }
        public DbSet<PaymentProcessor> PaymentProcessors { get; set; }
        public DbSet<ProductEvaluator> ProductEvaluators { get; set; }
        public DbSet<ReportGroup> ReportGroups { get; set; }
        public DbSet<SecurityToken> SecurityTokens { get; set; }
        public DbSet<RP_Check> RP_Checks { get; set; }
        public DbSet<RP_CheckItem> RP_CheckItems { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // An address's location shares the address's key.
            modelBuilder.Entity<Address>().HasOptional(a => a.Location).WithRequired();
            // A profile's store is its default store, apart from the store's owner.
            modelBuilder.Entity<UserProfile>().HasOptional(u => u.Store).WithMany().HasForeignKey(u => u.StoreDefault);
        }
    }
}
