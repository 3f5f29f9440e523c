/*
 * Entity keyed by a Guid, with a long CheckId tying it to one RP_Check; quantity, sold price, tax
 * amount and four tax flags are kept per line.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A line of an RP_Check, mapped from a CheckItem member by member.
    /// </summary>
    public class RP_CheckItem
    {
        [Key]
        public Guid id { get; set; }
        /// <summary>
        /// Must match an existing RP_Check.id, since RP_Check.Items joins on it.
        /// </summary>
        public long CheckId { get; set; }
        public Guid? ParentItemId { get; set; }
        public Guid? CouponItemId { get; set; }
        public long? CouponId { get; set; }
        public int ProductPLU { get; set; }
        public int Quantity { get; set; }
        public decimal SoldPrice { get; set; }
        public decimal TaxAmount { get; set; }
        public bool Tax1 { get; set; }
        public bool Tax2 { get; set; }
        public bool Tax3 { get; set; }
        public bool Tax4 { get; set; }
        public string Modifier { get; set; }
    }
}
