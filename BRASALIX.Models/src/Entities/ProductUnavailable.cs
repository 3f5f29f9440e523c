using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A PLU a store cannot sell while the record is active.
    /// </summary>
    public class ProductUnavailable : IStoreData, IProductData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
    }
}
