using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's pricing switches; the master store's row applies to stores without one.
    /// </summary>
    public class StoreGlobal
    {
        [Key]
        public Guid storeId { get; set; }
        public bool fifthAndSeventhToppingFree { get; set; }
        public bool priceGreatestHalfAvg { get; set; }
    }
}
