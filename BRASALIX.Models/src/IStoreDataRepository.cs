/*
 * Query contract for store-scoped entities: lookup by store id or Store, plus a current-and-future
 * query over all of them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Entity;

namespace BRASALIX.Models
{
    public interface IStoreDataRepository<T> where T : class, IStoreData
    {
        IQueryable<T> GetByStore(Guid storeId, bool followMaster = true, bool includeOnlineActive = true);

        IQueryable<T> GetByStore(Store store, bool followMaster = true, bool includeOnlineActive = true);

        IQueryable<T> GetCurrentAndFuture();
    }
}
