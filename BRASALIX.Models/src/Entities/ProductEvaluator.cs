/*
 * Entity pairing a store's PLU with an integer EvalLevel, carrying the same activation dates and
 * active flag as the other store PLU records such as ProductPrice.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// An evaluation level of a store's PLU.
    /// </summary>
    public class ProductEvaluator : IStoreData, IProductData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public bool active { get; set; }
        public int EvalLevel { get; set; }
    }
}
