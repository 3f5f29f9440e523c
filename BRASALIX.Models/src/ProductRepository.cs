/*
 * Reads products through the store-chain lookup of its base class and keeps, when asked, only
 * those active online, ordered by plu. Add refreshes the product's tags before saving, and Update
 * passes straight to the base.
 */
#region Using Members

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using BRASALIX.Models.Filter;

#endregion

namespace BRASALIX.Models
{
    public class ProductRepository : ProductDataRepository<Product>
    {
        #region Constructs

        /// <summary>
        /// Calls the base's parameterless constructor, which passes no DbContext or cache to this
        /// repository.
        /// </summary>
        public ProductRepository()
        {
        }

        public ProductRepository(DbContext dbContext, IList<Store> storeList) : this(null, dbContext, storeList)
        {
        }

        public ProductRepository(ICacheProvider cache, DbContext dbContext, IList<Store> storeList) : base(cache, dbContext, storeList)
        {
        }

        public ProductRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext)
        {
        }

        #endregion

        public override void Update(Product entity, bool ImmediatedCommit = false)
        {
            base.Update(entity, ImmediatedCommit);
        }

        public override void Add(Product entity, bool ImmediatedCommit = false)
        {
            // Tags are rebuilt before the entity reaches the context, so they are saved together
            // with the new product.
            entity.UpdateTags();
            base.Add(entity, ImmediatedCommit);
        }

        protected override IQueryable<Product> GetFromDBByStoreId(Guid storeId, bool followMaster = true,
            bool includeOnlineActive = true)
        {
            // The base is always asked to follow the master chain, whatever followMaster the
            // caller passes.
            var result = base.GetFromDBByStoreId(storeId, true, true);
            // includeOnlineActive set to false keeps products that are not active online.
            result = includeOnlineActive ? result.Where(p => p.online_active == true) : result;

            return result
                .OrderBy(p => p.plu)
                .AsQueryable();
        }



    }
}
