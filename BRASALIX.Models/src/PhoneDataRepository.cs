using System.Data.Entity;
using System.Linq;

namespace BRASALIX.Models
{
    /// <summary>
    /// Same caching as AddressDataRepository ("Phone_&lt;id&gt;" for 10 minutes); phones have no
    /// location to include.
    /// </summary>
    public class PhoneDataRepository<T> : AddressDataRepository<T> where T : class, IAddressData
    {
        public PhoneDataRepository(ICacheProvider cache, DbContext dbContext) : base(cache, dbContext) { }

        protected override T GetFromDBById(int Id)
        {
            return DbSet.Where(s => s.id == Id).FirstOrDefault();
        }
    }
}
