/*
 * Resolves the report groups for a store by taking its own active groups and then one level of
 * defaults from the global master store.
 */
using System.Data.Entity;
using System.Linq;
using System;
using System.Collections.Generic;

namespace BRASALIX.Models
{
    public class ReportGroupRepository : StoreDataRepository<ReportGroup>
    {
        /// <summary>
        /// No cache is passed, so the cached paths in the base classes that check Cache are not
        /// used.
        /// </summary>
        public ReportGroupRepository(DbContext dbContext, IList<Store> storeList) : base(null, dbContext, storeList){}

        public override IQueryable<ReportGroup> GetByStore(Guid storeId, bool followMaster = true,
            bool includeOnlineActive = true)
        {
            // One query loads the groups within their active window for both this store and the
            // master store, then the split below happens in memory.
            var allGroups = GetAll().Where(r =>
                r.active_on <= DateTime.Now
                && (r.deactived_on == null || (r.deactived_on != null && r.deactived_on > DateTime.Now))
                && (r.storeId == storeId || r.storeId == AppSettings.MasterStoreID)).ToList();
            var groupList = allGroups
                .Where(r => r.storeId == storeId)
                .ToList();
            // Example: the store has groups 1 and 3 and the master has 1 and 2, so the result is
            // the store's 1 and 3 plus the master's 2. For the master store itself this step is
            // skipped, since its own rows are already the whole list.
            if (storeId != AppSettings.MasterStoreID)
                groupList.AddRange(
                    allGroups
                        .Where(p => p.storeId == AppSettings.MasterStoreID
                        && groupList.Exists(s => s.GroupNumber == p.GroupNumber) == false)
                        .ToList()
                    );
            return groupList.AsQueryable();
        }
    }
}
