using System.Linq;
using System;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public class CartViewModel
    {
        /// <summary>
        /// Each coupon gets a lazy query over the cart items whose CouponId equals its Id. It runs
        /// when enumerated, so it sees the cart's Items at that moment.
        /// </summary>
        public CartViewModel(ShoppingCart cart, string promoCode)
        {
            this.Cart = cart;
            this.PromoCode = promoCode;
            foreach (Coupon coupon in cart.Coupons)
            {
                coupon.Items = cart.Items.Where(i => i.CouponId.HasValue && i.CouponId.Value == coupon.Id);
            }
        }

        public ShoppingCart Cart { get; set; }
        public string PromoCode { get; set; }

        public bool CanCheckOut
        {
            get
            {
                // Any exception, such as a null Cart or ToAddress, makes the cart not checkable
                // rather than failing the view.
                try
                {                   
                    // Needs a non-empty item list, no service time warning and the minimum met.
                    // Order type 1 also needs a non-empty address sector, and order type 4 a table
                    // number.
                    return (Cart.Items != null && Cart.Items.Any() && Cart.ServiceTimeWarning == null && Cart.MinOrderIsMet) && 
                    (Cart.OrderTypeId > 1 || (Cart.OrderTypeId == (int)OrderTypes.Delivery && Cart.ToAddress.Sector != ""))
                    && ((Cart.OrderTypeId > 0 && Cart.OrderTypeId != 4) || (Cart.OrderTypeId == 4 && !string.IsNullOrEmpty(Cart.TableNumber)));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
