using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Which of the store's four tax rates apply to a PLU.
    /// </summary>
    public class ProductTax : IStoreData, IProductData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public bool taxRate1 { get; set; }
        public bool taxRate2 { get; set; }
        public bool taxRate3 { get; set; }
        public bool taxRate4 { get; set; }
    }
}
