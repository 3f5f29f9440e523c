using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Use of a one-per-customer coupon by a user.
    /// </summary>
    public class UserCouponHistory
    {
        [Key]
        public int id { get; set; }
        public Guid UserId { get; set; }
        public long CouponId { get; set; }
        public Guid CheckItemId { get; set; }
    }
}
