using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// The price of a store's PLU at one price level.
    /// </summary>
    public class ProductPrice : IStoreData, IProductData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public bool active { get; set; }
        public int priceLevel { get; set; }
        public decimal price { get; set; }
    }
}
