using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A single-use code for a promo code at a store; IsRedeem and CustomerId record its use.
    /// </summary>
    public class OneTimeUsePromoCode
    {
        [Key]
        public int Id { get; set; }
        public Guid StoreId { get; set; }
        public string PromoCode { get; set; }
        public string SingleUseCode { get; set; }
        public bool IsRedeem { get; set; }
        public Guid? CustomerId { get; set; }
    }
}
