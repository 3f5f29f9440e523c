namespace BRASALIX.Models
{
    /// <summary>
    /// Orders are read and written straight from the database, without a cache.
    /// </summary>
    public class CheckRepository : EFRepository<Check>
    {
        public CheckRepository(System.Data.Entity.DbContext dbContext) : base(dbContext) { }
    }
}
