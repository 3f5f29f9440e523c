using System;
using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// Serves a franchise's builder tab titles per product category from the cached table.
    /// </summary>
    public class FranchiseTabsRepository : EFRepositoryWithCache<FranchiseTabs>
    {
        public FranchiseTabsRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext) { }

        /// <summary>
        /// Null when the franchise has no tabs for the category.
        /// </summary>
        public FranchiseTabs GetByFranchiseAndCategory(Guid franchiseId, string category)
        {
            return GetAll().FirstOrDefault(t => t.FranchiseId == franchiseId && t.Category == category);
        }
    }
}
