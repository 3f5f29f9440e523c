using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A signed-in customer's copy of a placed order (written by pyri_CreateUserCheckHistory),
    /// which can be marked as a favorite and ordered again.
    /// </summary>
    public class OrderHistory
    {
        [Key]
        public long id { get; set; }
        public Guid StoreId { get; set; }
        public Guid? CustomerId { get; set; }
        public int OrderTypeId { get; set; }
        public DateTime? SalesDate { get; set; }
        public decimal? Amount { get; set; }
        public decimal? PLUSubtotal { get; set; }
        public bool? IsFavorite { get; set; }
        public string FavoriteName { get; set; }
        public bool IsFavoriteDefault { get; set; }

        public virtual Store Store { get; set; }
        public virtual UserProfile Customer { get; set; }
        public virtual Address Address { get; set; }
        public virtual Phone Phone { get; set; }
        public virtual OrderType OrderType { get; set; }
        public virtual ICollection<OrderHistoryItem> Items { get; set; }
    }
}
