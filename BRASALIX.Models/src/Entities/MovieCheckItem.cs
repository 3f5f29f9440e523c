using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A movie rental on an order, tied to its check line by CheckItemId.
    /// </summary>
    public class MovieCheckItem
    {
        [Key]
        public int id { get; set; }
        public Guid CheckItemId { get; set; }
        public string CatalogId { get; set; }
        public int RentalPeriod { get; set; }
        public DateTime CheckoutTime { get; set; }
        public decimal Price { get; set; }
        public decimal Tax { get; set; }
        public Guid ModifiedUser { get; set; }
    }
}
