/*
 * Persists one tax-rate row tied to a store and an order type, with an activation date, an
 * optional deactivation date, a creation stamp and four decimal rates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's four tax rates for an order type.
    /// </summary>
    public class TaxRate : IStoreData
    {
        [Key]
        public int id { get; set; }
        public Guid storeId { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public int OrderTypeId { get; set; }
        public decimal taxRate1 { get; set; }
        public decimal taxRate2 { get; set; }
        public decimal taxRate3 { get; set; }
        public decimal taxRate4 { get; set; }
    }
}
