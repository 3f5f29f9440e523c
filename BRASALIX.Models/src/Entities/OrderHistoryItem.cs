using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A line of an OrderHistory, copied from a CheckItem.
    /// </summary>
    public class OrderHistoryItem
    {
        [Key]
        public Guid id { get; set; }
        public Guid? ParentItemId { get; set; }
        public Guid? CouponItemId { get; set; }
        public long? CouponId { get; set; }
        public int ProductPLU { get; set; }
        public int Quantity { get; set; }
        public decimal SoldPrice { get; set; }
    }
}
