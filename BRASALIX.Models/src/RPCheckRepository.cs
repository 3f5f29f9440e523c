using AutoMapper;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;

namespace BRASALIX.Models
{
    public class RPCheckRepository : EFRepository<RP_Check>
    {
        private readonly IMapper _mapper;
        public RPCheckRepository(System.Data.Entity.DbContext dbContext, IMapper mapper) : base(dbContext) {
            _mapper = mapper;
        }

        /// <summary>
        /// Overwrites a stored check from a live check: header fields are copied and items are
        /// replaced, except for a check of status 1 or 9.
        /// </summary>
        public void UpdateInHistory(RP_Check entity, Check check, bool ImmediatedCommit = false)
        {
            bool isModifiedItem = true;
            entity.NewId = check.NewId;
            var entry = DbContext.Entry(entity);
            // CheckSourceId is kept only when it holds a value from 1 to 3; otherwise it is taken
            // from the check.
            if (!entity.CheckSourceId.HasValue || entity.CheckSourceId.Value == 0 || entity.CheckSourceId.Value > 3)
                entity.CheckSourceId = check.CheckSourceId;
            entity.CustomerId = check.CustomerId;
            entity.CreatedOn = check.CreatedOn;
            entity.AddressId = check.AddressId;
            entity.PhoneId = check.PhoneId;
            entity.AgentId = check.AgentId;
            // An existing ModifiedOn is kept; only an empty one is stamped with the current time.
            if (!entity.ModifiedOn.HasValue)
                entity.ModifiedOn = System.DateTime.Now;
            entity.SalesDate = check.SalesDate;
            entity.UserAgent = check.UserAgent;
            entity.IPAddress = check.IPAddress;
            // Records one more modification than the live check reports.
            entity.ModifiedCount = check.ModifiedCount + 1;
            if(check.StatusId == 1 || check.StatusId == 9)
                isModifiedItem = false;
            // Pushes the new scalar values into the tracked entry before the items are changed.
            entry.CurrentValues.SetValues(entity);
            if (isModifiedItem)
            {
                // Removes the first item repeatedly rather than enumerating, because removing an
                // item also changes entity.Items.
                var item = entity.Items.FirstOrDefault();
                while (item != null)
                {
                    DbContext.Set<RP_CheckItem>().Remove(item);
                    item = entity.Items.FirstOrDefault();
                }
                if (check.Items != null)
                {
                    foreach (var checkItem in check.Items)
                    {
                        var rpItem = _mapper.Map<CheckItem, RP_CheckItem>(checkItem);
                        // New items are linked by the current id, before it is switched to NewId
                        // below.
                        rpItem.CheckId = entity.id;
                        DbContext.Set<RP_CheckItem>().Add(rpItem);
                    }
                }
            }
            // Saves only when the header itself changed; removed or added items alone are not
            // saved here.
            if (entry.State == EntityState.Modified)
            {
                if (ImmediatedCommit)
                    DbContext.SaveChanges();
            }
            // The in-memory id moves to NewId only when no change of the entity is left to save,
            // and after it has left the context, which cannot change the key of an entity it tracks.
            if(entity.NewId.HasValue && entry.State == EntityState.Unchanged)
            {
                entry.State = EntityState.Detached;
                entity.id = entity.NewId.Value;
            }
        }
    }
}
