/*
 * Query contract for entities that carry both store and product data. Lookups go by store id or
 * Store object and by a single PLU or a PLU range. The methods return IQueryable so callers can
 * add filtering before execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;

namespace BRASALIX.Models
{
    public interface IProductDataRepository<T> where T : class, IStoreData, IProductData
    {
        #region For API
        IQueryable<T> GetByStoreAndPlu(Guid storeId, int plu);

        IQueryable<T> GetByStoreAndPluRange(Guid storeId, int plu1, int plu2, bool includeOnlineActive = true);

        IQueryable<T> GetByStore(Guid storeId, bool followMaster = true, bool includeOnlineActive = true);

        
        IQueryable<T> GetByStore(Store store, bool followMaster = true, bool includeOnlineActive = true);

        /// <summary>
        /// Unlike the other range lookups, this takes a list of store ids with nullable bounds and
        /// flags, each flag defaulting to false.
        /// </summary>
        IQueryable<T> GetByStoresAndPluRange(List<Guid> userStoreList, int? plu1, int? plu2, bool? includeGroupMaster = false, bool? includeMaster = false, bool? includeDeactived = false);


        #endregion

        IQueryable<T> GetByStoreAndPlu(Store store, int plu);

        IQueryable<T> GetByStoreAndPluRange(Store store, int plu1, int plu2, bool includeOnlineActive = true);
    }
}
