/*
 * Returns the evaluators that are within their active window for a store, then walks up the
 * store's master chain and adds a master's evaluator only when no entry with the same plu and
 * EvalLevel is already in the list. Nearer stores therefore win over their masters. The result is
 * an in-memory list ordered by plu and then EvalLevel.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace BRASALIX.Models
{
    public class ProductEvaluatorRepository : ProductDataRepository<ProductEvaluator>
    {
        public ProductEvaluatorRepository(DbContext dbContext, IList<Store> storeList) : this(null, dbContext, storeList){}
        public ProductEvaluatorRepository(ICacheProvider cache, DbContext dbContext, IList<Store> storeList) : base(cache, dbContext, storeList){}
        
        protected override IQueryable<ProductEvaluator> GetFromDBByStoreId(Guid storeId, bool followMaster = true, bool includeOnlineActive = true)
        {
            var data = DbSet.Where(p => p.active_on <= DateTime.Now)
                            .Where(p => p.deactived_on == null || p.deactived_on >= DateTime.Now);
            // The store's own rows are materialized first so the Exists checks below can run in
            // memory against them.
            var evaluatorList = data.Where(p => p.storeId == storeId).ToList();
            var storeMaster = StoreMasterId(storeId);
            if (followMaster)
            {
                // Trace with store S whose master is M and M's master is the global master: round
                // one adds M's missing rows and moves to M, round two adds the global master's
                // missing rows and stops at the break. The loop also ends when StoreMasterId
                // returns the id it was given.
                while (storeId != storeMaster)
                {
                    evaluatorList.AddRange(
                        data.Where(p => p.storeId == storeMaster).ToList()
                            .Where(p => evaluatorList.Exists(s => s.plu == p.plu && s.EvalLevel == p.EvalLevel) == false)
                            .ToList());
                    storeId = storeMaster;

                    if (storeMaster == AppSettings.MasterStoreID)
                        break;

                    storeMaster = StoreMasterId(storeMaster);
                }
            }
            // Rows with active false are dropped only when a cache is set; without one they stay
            // in the result.
            if (Cache != null)
                evaluatorList = evaluatorList.Where(p => p.active).ToList();
            return evaluatorList
                .OrderBy(p => p.plu)
                .ThenBy(p => p.EvalLevel)
                .AsQueryable();
        }
    }
}
