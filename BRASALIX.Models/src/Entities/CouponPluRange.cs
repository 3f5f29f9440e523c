using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A PLU range coupons may refer to.
    /// </summary>
    public class CouponPluRange
    {
        [Key]
        public int Id { get; set; }
    }
}
