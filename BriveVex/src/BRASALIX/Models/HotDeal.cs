/*
 * Groups a SmartCoupon with four separate image URL strings; the class only holds these values and
 * performs no checks.
 */
namespace BRASALIX.Models
{
    public class HotDeal
    {
        public SmartCoupon Coupon { get; set; }
        public string ImageUrl { get; set; }
        public string HPImageUrl { get; set; }
        public string HSImageUrl { get; set; }
        public string PPImageUrl { get; set; }
    }
}
