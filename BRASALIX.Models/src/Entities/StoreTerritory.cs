using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A delivery zone of a store (matched on Address.Sector) with its own tax rate.
    /// </summary>
    public class StoreTerritory
    {
        [Key]
        public int Id { get; set; }
        public Guid StoreId { get; set; }
        public string Zone { get; set; }
        public string TaxRate { get; set; }
    }
}
