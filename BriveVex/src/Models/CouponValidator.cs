/*
 * Decides whether a coupon may be used on a shopping cart and, when it may, which cart items it
 * covers and how large its discount is. The validators check calendar dates, enabled weekdays, a
 * time-of-day window, order type, a per-order coupon limit, one-per-customer history, parent
 * coupons and combination rules. They return null on success or a ValidationResult with a
 * localized message from ResourceManager. TryApplyCoupon resets the coupon's Hints and Discount
 * and runs the PLU range and list requirements. Those requirements tag qualifying items by setting
 * their CouponId through AddValidItems, which may split lines, and then CalcalateDiscount prices
 * the tagged items. When the final validity test fails, the coupon's tagged items are released
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using BRASALIX.Models;
using BRASALIX.Utility;
using Web.Utility;

namespace BriveVex.Models
{
    /// <summary>
    /// Holds extension methods on SmartCoupon, Coupon and ShoppingCart. The validators report
    /// through their return value, while the apply path works by side effects on the coupon (Hints,
    /// Discount) and on cart items (CouponId, Qty, prices).
    /// </summary>
    public static class CouponValidator
    {
        /// <summary>
        /// Validates coupon if it can avail at the moment
        /// </summary>
        /// <param name="coupon"></param>
        /// <returns></returns>
        public static ValidationResult IsCouponCurrent(this SmartCoupon coupon, DateTime? orderTime)
        {
            // Without an orderTime the check uses the server's local clock, so a cart with no
            // intended service time is judged as if ordered now.
            var whatTimeIsAnOrder = DateTime.Now;
            if (orderTime.HasValue)
                whatTimeIsAnOrder = orderTime.Value;

            if (coupon == null)
                return new ValidationResult(ResourceManager.Instance["Resource"]["NoValidOfferFoundForPromoCode"]);
            // A null available_online counts as not available, so the flag must be explicitly
            // true.
            if (!coupon.available_online.GetValueOrDefault())
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponNotAvailableOnline"]);

            // Compares calendar days only, so the start and end days are both inclusive whatever
            // their time parts. A coupon starting at 18:00 on some day is already valid at 09:00
            // that day; the time parts are checked separately further down.
            if (coupon.coupon_start_date.Date > whatTimeIsAnOrder.Date)
                return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponNotAvailableYet"], coupon.coupon_start_date.Date));

            // The expiry message receives both the start and end dates as format arguments.
            if (coupon.coupon_end_date.Date < whatTimeIsAnOrder.Date)
                return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponExpired"],
                    coupon.coupon_start_date.Date, coupon.coupon_end_date.Date));

            // True when the order's weekday is not one the coupon enables, because each term fails
            // only for the enabled flag that matches today. A null flag counts as disabled, so a
            // coupon with no day flags set is refused on every day, and its message carries an
            // empty day list.
            if (
                (!coupon.saturday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Saturday) &&
                (!coupon.sunday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Sunday) &&
                (!coupon.monday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Monday) &&
                (!coupon.tuesday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Tuesday) &&
                (!coupon.wednesday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Wednesday) &&
                (!coupon.thursday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Thursday) &&
                (!coupon.friday.GetValueOrDefault() || whatTimeIsAnOrder.DayOfWeek != DayOfWeek.Friday))
            {
                // Builds the enabled days in Sunday-to-Saturday order, using the current culture's
                // day names indexed by the DayOfWeek value, so the message follows the user's
                // language.
                var validDayList = new List<String>();

                if (coupon.sunday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Sunday.GetHashCode()]);
                if (coupon.monday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Monday.GetHashCode()]);
                if (coupon.tuesday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Tuesday.GetHashCode()]);
                if (coupon.wednesday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Wednesday.GetHashCode()]);
                if (coupon.thursday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Thursday.GetHashCode()]);
                if (coupon.friday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Friday.GetHashCode()]);
                if (coupon.saturday.GetValueOrDefault())
                    validDayList.Add(CultureInfo.CurrentCulture.DateTimeFormat.DayNames[DayOfWeek.Saturday.GetHashCode()]);

                var validDaysCommaSeparated = string.Join(", ", validDayList.ToArray());
                // Replaces the last comma with ", and": "Monday, Wednesday, Friday" becomes
                // "Monday, Wednesday, and Friday". With a single day there is no comma, and the
                // name is left as is.
                var indexLastComa = validDaysCommaSeparated.LastIndexOf(',');
                if (indexLastComa != -1)
                {
                    validDaysCommaSeparated = validDaysCommaSeparated
                        .Remove(indexLastComa, 1).Insert(indexLastComa, ", and");
                }

                return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponNotValidForToday"],
                    validDaysCommaSeparated.Trim(',')));
            }
            // The time-of-day window applies only when the end time is later than the start time.
            // Equal times, for example both midnight, or an end before the start mean no hourly
            // limit. With 11:00 to 14:00, an order at 15:30 is refused and one at exactly 14:00
            // passes.
            if (coupon.coupon_end_date.TimeOfDay > coupon.coupon_start_date.TimeOfDay &&
                (whatTimeIsAnOrder.TimeOfDay < coupon.coupon_start_date.TimeOfDay ||
                 whatTimeIsAnOrder.TimeOfDay > coupon.coupon_end_date.TimeOfDay))
            {
                return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponNotValidForThisTime"],
                    coupon.coupon_start_date.TimeOfDay, coupon.coupon_end_date.TimeOfDay));
            }
            // Null means the coupon passed every date, day and time check.
            return null;
        }

        /// <summary>
        /// Calculate coupon promo on ShoppingCart
        /// </summary>
        /// <param name="coupon"></param>
        /// <param name="cart"></param>
        public static void CalcalateDiscount(this Coupon coupon, ShoppingCart cart)
        {
            // Discounts are stored as negative amounts. sign flips the positive value the helpers
            // compute.
            int sign = -1;
            // Only items already tagged with this coupon's Id count. The tagging is done
            // beforehand by AddValidItems during TryApplyCoupon's requirement checks.
            decimal validPLUSubTotal =
                cart.Items.Where(i => i.CouponId == coupon.Id).Sum(i => i.SubTotal);
            // Type 1 and the final else branch compute the discount the same way, on the sum of
            // all tagged subtotals.
            if (coupon.SC.coupon_type_id == 1)
            {
                if (coupon.SC.percentage.GetValueOrDefault())
                    coupon.Discount = sign * GetDiscountByPercentage(coupon, validPLUSubTotal);
                else
                    coupon.Discount = sign * GetDiscountByFixedAmount(coupon, validPLUSubTotal);
            }
            else if (coupon.SC.coupon_type_id == 2)
            {
                // With exactly two tagged lines, the cheaper line is brought down to coupon_price;
                // on a tie the second line is used. With subtotals 12 and 9 and a coupon_price of
                // 5, the discount is -(9 - 5) = -4. coupon_price is nullable, so a null price
                // yields a null Discount.
                if (cart.Items.Where(i => i.CouponId == coupon.Id).Count() == 2)
                {
                    var firstItem = cart.Items.Where(i => i.CouponId == coupon.Id).FirstOrDefault();
                    var secondItem = cart.Items.Where(i => i.CouponId == coupon.Id).LastOrDefault();
                    if (firstItem.SubTotal >= secondItem.SubTotal)
                    {
                        coupon.Discount = sign * (secondItem.SubTotal - coupon.SC.coupon_price) ;
                    }
                    else
                    {
                        coupon.Discount = sign * (firstItem.SubTotal - coupon.SC.coupon_price);
                    }
                }
                else if (cart.Items.Where(i => i.CouponId == coupon.Id).Sum(i => i.Qty) == 2)
                {
                    // multiple quantity of the same PLU is in the cart
                    var cartItem = cart.Items.Where(i => i.CouponId == coupon.Id).FirstOrDefault();
                    // A single tagged line with quantity 2 is treated as two units at half its
                    // subtotal: a subtotal of 18 and a coupon_price of 5 give -(9 - 5) = -4. When
                    // neither the two-line case nor this case matches, Discount is left as it was.
                    coupon.Discount =
                        sign * ((cartItem.SubTotal / 2) - coupon.SC.coupon_price);
                }
            }
            else if (coupon.SC.coupon_type_id == 3)
            {
                // Applies the discount to the single cheapest tagged item by SoldPrice, reading
                // SoldPrice.Value, so the chosen item needs a non-null SoldPrice.
                var validPLUItem = cart.Items.Where(i => i.CouponId == coupon.Id).OrderBy(i => i.SoldPrice)
                    .FirstOrDefault();
                validPLUSubTotal = validPLUItem.SoldPrice.Value;
                if (coupon.SC.percentage.GetValueOrDefault())
                    coupon.Discount = sign * GetDiscountByPercentage(coupon, validPLUSubTotal);
                else
                    coupon.Discount = sign * GetDiscountByFixedAmount(coupon, validPLUSubTotal);
            }
            else if (coupon.SC.coupon_type_id == 10)
            {
                // Picks the cheapest tagged item by DefaultPrice instead. With a fixed amount,
                // GetDiscountByFixedAmount returns the whole DefaultPrice for type 10, which makes
                // that item free.
                var validPLUItem = cart.Items.Where(i => i.CouponId == coupon.Id).OrderBy(i => i.DefaultPrice)
                    .FirstOrDefault();
                validPLUSubTotal = validPLUItem.DefaultPrice;
                if (coupon.SC.percentage.GetValueOrDefault())
                    coupon.Discount = sign * GetDiscountByPercentage(coupon, validPLUSubTotal);
                else
                    coupon.Discount = sign * GetDiscountByFixedAmount(coupon, validPLUSubTotal);
            }
            else
            {
                if (coupon.SC.percentage.GetValueOrDefault())
                    coupon.Discount = sign * GetDiscountByPercentage(coupon, validPLUSubTotal);
                else
                    coupon.Discount = sign * GetDiscountByFixedAmount(coupon, validPLUSubTotal);
            }
        }

        /// <summary>
        /// Special type 2 coupon discount calculation 
        /// </summary>
        /// <param name="coupon"></param>
        /// <param name="validPLUSubTotal"></param>
        /// <returns></returns>
        private static decimal GetDiscountByType2(this Coupon coupon, decimal validPLUSubTotal)
        {
            // Computes the same capped percentage as GetDiscountByPercentage below: coupon_price
            // is read as a percent, rounded to two places, and capped by a positive
            // maximum_discount.
            var discount = decimal.Round((validPLUSubTotal * coupon.SC.coupon_price.Value) / 100, 2);
            if (coupon.SC.maximum_discount.HasValue && coupon.SC.maximum_discount.Value > decimal.Zero &&
                discount >= coupon.SC.maximum_discount.Value)
            {
                discount = coupon.SC.maximum_discount.Value;
            }
            return discount;
        }

        /// <summary>
        /// Gets discount by percentage
        /// </summary>
        /// <param name="coupon"></param>
        /// <param name="validPLUSubTotal"></param>
        /// <returns></returns>
        private static decimal GetDiscountByPercentage(this Coupon coupon, decimal validPLUSubTotal)
        {
            // coupon_price is read as a percentage here, and decimal.Round uses banker's rounding
            // to two places. At 15 percent, 37.45 gives 5.6175, which rounds to 5.62; a
            // maximum_discount of 5 then caps it to 5. A zero or negative maximum_discount means
            // no cap.
            var discount = decimal.Round((validPLUSubTotal * coupon.SC.coupon_price.Value) / 100, 2);
            if (coupon.SC.maximum_discount != null && coupon.SC.maximum_discount.Value > decimal.Zero &&
                discount >= coupon.SC.maximum_discount.Value)
            {
                discount = coupon.SC.maximum_discount.Value;
            }
            return discount;
        }

        /// <summary>
        /// Gets discount by amount
        /// </summary>
        /// <param name="coupon"></param>
        /// <param name="validPLUSubTotal"></param>
        /// <returns></returns>
        private static decimal GetDiscountByFixedAmount(this Coupon coupon, decimal validPLUSubTotal)
        {
            decimal discount = 0;
            // Type 10 makes the whole passed amount the discount, with no cap. Hints.Clear needs
            // Hints to be non-null, which TryApplyCoupon arranges before any discount is computed.
            if (coupon.SC.coupon_type_id == 10)
            {
                coupon.Hints.Clear();
                discount = validPLUSubTotal;
            }
            else
            {
                // Below the coupon price the discount is zero and earlier hints are kept.
                // Otherwise the hints are cleared next, since a discount will be granted.
                if (validPLUSubTotal < coupon.SC.coupon_price.GetValueOrDefault() &&
                    coupon.SC.coupon_price != null)
                    return decimal.Zero;

                coupon.Hints.Clear();
                // A nonzero regular_price caps the base amount. With a regular_price of 20 and a
                // coupon_price of 12, a subtotal of 25 gives 8 and a subtotal of 15 gives 3, while
                // a subtotal of 10 already returned zero above.
                if (coupon.SC.regular_price != null && coupon.SC.regular_price.Value != decimal.Zero &&
                    validPLUSubTotal > coupon.SC.regular_price.Value)
                    discount = coupon.SC.regular_price.Value - coupon.SC.coupon_price.Value;
                else
                    discount = validPLUSubTotal - coupon.SC.coupon_price.Value;
                // Caps at maximum_discount when it is positive, the same as the percentage path.
                if (coupon.SC.maximum_discount != null && coupon.SC.maximum_discount.Value > decimal.Zero &&
                    discount >= coupon.SC.maximum_discount.Value)
                    discount = coupon.SC.maximum_discount.Value;
            }

            return discount;
        }

        /// <summary>
        /// Validate coupon if we can use it on the shopping cart
        /// </summary>
        /// <param name="cart"></param>
        /// <param name="coupon"></param>
        /// <returns></returns>
        public static ValidationResult CouponValidate(this ShoppingCart cart, Coupon coupon, int maxCoupons = 0)
        {
            #region Date Time Restricttions

            // Checks run in order and the first failure is returned, so a caller sees one message
            // at a time.
            var currentValidationResult = coupon.SC.IsCouponCurrent(cart.IntendedServiceTime);
            // Discount is cleared even when the date checks fail, since this runs before that
            // result is returned.
            coupon.Discount = null;
            if (currentValidationResult != null)
                return currentValidationResult;

            #endregion

            #region SC Validations

            /*
                of-0 => Maximum Number of coupons allowed to apply in an order
                add => `limit_one_per_customer` Every Customer Must Have only one SC.
                add => `ParentCouponId` Child SC can only be applicable once Parent SC Is Availed.
                add => `DELVRY | DINEIN | CARRYO` Coupon is not validfor the order type
                of-1 => `allowed_multiple` On inCart Validation Validations
                of-2 => `allowed_with_other_offer` validations 
            */
            if (cart.Coupons.Count > 0 && maxCoupons > 0 && cart.Coupons.Count >= maxCoupons)
            {
                // A maxCoupons of 0 turns this limit off. With maxCoupons 2 and two coupons
                // already in the cart, a third is refused.
                return new ValidationResult(ResourceManager.Instance["Resource"]["MaxCouponMessage"]);
            }

            if (coupon.SC.limit_one_per_customer.GetValueOrDefault())
            {
                // Loads the owner's coupon history through the repository; any earlier record with
                // this SC id refuses the coupon.
                var UserCouponHistory = Uow.Instance.RepoOf<UserCouponHistory>().Get(c => c.UserId == cart.Owner.id);
                if (UserCouponHistory.Any(c => c.CouponId == coupon.SC.id))
                {
                    return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderLimitOnePerCustomer"]);
                }
            }

            if (coupon.SC.ParentCouponId != null)
            {
                // The parent must already be among the cart's coupons; its presence in the
                // customer's history is not enough here.
                var ParentCoupon = cart.Coupons.Where(c => c.SC.id == coupon.SC.ParentCouponId).FirstOrDefault();
                if (ParentCoupon == null)
                {
                    return new ValidationResult(ResourceManager.Instance["Resource"]["InvalidChildCoupon"]);
                }
            }

            // A coupon with a non-empty Id passes at this point, skipping the order-type and
            // combination checks that follow.
            if (coupon.Id != Guid.Empty)
            {
                return null;
            }

            // Delivery is taken from OrderTypes, while the raw values 2 and 4 are paired with
            // CARRYO and DINEIN. A null flag counts as not allowed, and any other order type id
            // passes this check.
            if ((cart.OrderTypeId == (int)OrderTypes.Delivery && !coupon.SC.DELVRY.GetValueOrDefault()) ||
                (cart.OrderTypeId == 2 && !coupon.SC.CARRYO.GetValueOrDefault()) ||
                (cart.OrderTypeId == 4 && !coupon.SC.DINEIN.GetValueOrDefault()))
            {
                return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponNotValidForOrderType"],
                    cart.OrderType.LongName));
            }

            //not allowing multiple
            if (cart.Coupons.Any(c => c.SC.plu == coupon.SC.plu) && !coupon.SC.allowed_multiple)
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasThisOffer"]);
            // Promo codes are compared through ToLower, so the same code in a different case does
            // not count as another offer. This check refuses the new coupon when it disallows
            // other offers and the cart holds a coupon with a different code.
            if (!coupon.SC.allowed_with_other_offer &&
                cart.Coupons.Any(c => c.PromoCode.ToLower() != coupon.PromoCode.ToLower()))
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasOtherOffers"]);
            // The reverse check: an existing coupon that disallows others blocks any new coupon
            // with a different code, unless the new coupon is of type 7.
            if (cart.Coupons.Any(c => !c.SC.allowed_with_other_offer && coupon.SC.coupon_type_id != 7 &&
                                      c.PromoCode.ToLower() != coupon.PromoCode.ToLower()))
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasOfferThatWontAllowOthers"]);

            #endregion

            return null;
        }

        /// <summary>
        /// Validate smart coupon if we can use it on the shopping cart
        /// </summary>
        /// <param name="cart"></param>
        /// <param name="coupon"></param>
        /// <returns></returns>
        public static ValidationResult SmartCouponValidate(this ShoppingCart cart, SmartCoupon coupon,
            int maxCoupons = 0)
        {
            #region Date Time Restricttions

            // Unlike CouponValidate, this version does not clear any discount and has no early
            // return for coupons that already carry an Id.
            var currentValidationResult = coupon.IsCouponCurrent(cart.IntendedServiceTime);
            if (currentValidationResult != null)
                return currentValidationResult;

            #endregion

            #region SC Validations

            /*
                of-0 => Maximum Number of coupons allowed to apply in an order
                add => `limit_one_per_customer` Every Customer Must Have only one SC.
                add => `ParentCouponId` Child SC can only be applicable once Parent SC Is Availed.
                add => `DELVRY | DINEIN | CARRYO` Coupon is not validfor the order type
                of-1 => `allowed_multiple` On inCart Validation Validations
                of-2 => `allowed_with_other_offer` validations
            */
            if (cart.Coupons.Count > 0 && maxCoupons > 0 && cart.Coupons.Count >= maxCoupons)
            {
                return new ValidationResult(ResourceManager.Instance["Resource"]["MaxCouponMessage"]);
            }

            if (coupon.limit_one_per_customer.GetValueOrDefault())
            {
                var UserCouponHistory = Uow.Instance.RepoOf<UserCouponHistory>().Get(c => c.UserId == cart.Owner.id);
                // The history is matched against the smart coupon's own id rather than an SC
                // property.
                if (UserCouponHistory.Any(c => c.CouponId == coupon.id))
                {
                    return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderLimitOnePerCustomer"]);
                }
            }

            if (coupon.ParentCouponId != null)
            {
                var ParentCoupon = cart.Coupons.Where(c => c.SC.id == coupon.ParentCouponId).FirstOrDefault();
                if (ParentCoupon == null)
                {
                    return new ValidationResult(ResourceManager.Instance["Resource"]["InvalidChildCoupon"]);
                }
            }

            // Here a null order-type flag counts as allowed; only an explicit false refuses. Any
            // exception raised while checking or while formatting the message is caught and
            // ignored, and validation continues with the combination checks.
            try
            {
                if ((cart.OrderTypeId == (int)OrderTypes.Delivery && (coupon.DELVRY.HasValue && !coupon.DELVRY.Value)) ||
                    (cart.OrderTypeId == 2 && (coupon.CARRYO.HasValue && !coupon.CARRYO.Value)) ||
                    (cart.OrderTypeId == 4 && coupon.DINEIN.HasValue && !coupon.DINEIN.Value))
                {
                    return new ValidationResult(string.Format(ResourceManager.Instance["Resource"]["CouponNotValidForOrderType"],
                        cart.OrderType.LongName));
                }
            }
            catch (Exception)
            {
            }

            //not allowing multiple
            if (cart.Coupons.Any(c => c.SC.plu == coupon.plu) &&
                !coupon.allowed_multiple)
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasThisOffer"]);
            if (!coupon.allowed_with_other_offer &&
                cart.Coupons.Any(c => c.PromoCode.ToLower() != coupon.promocode.ToLower()))
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasOtherOffers"]);
            if (cart.Coupons.Any(c => !c.SC.allowed_with_other_offer && coupon.coupon_type_id != 7 &&
                                      c.PromoCode.ToLower() != coupon.promocode.ToLower()))
                return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOrderHasOfferThatWontAllowOthers"]);
            // A type 10 coupon is refused as soon as any cart item's Category contains the
            // PaidMovie name from ProductCategory.
            if (coupon.coupon_type_id == 10)
            {
                var cartItem = cart.Items.Where(x => x.Category.Contains(ProductCategory.PaidMovie.ToString()))
                    .FirstOrDefault();
                if (cartItem != null)
                {
                    return new ValidationResult(ResourceManager.Instance["Resource"]["CouponOnlyGoodForPaidMovies"]);
                }
            }

            #endregion

            return null;
        }

        /// <summary>
        /// Try to apply coupon PLU to the shopping cart without throwing any errors
        /// </summary>
        /// <param name="cart"></param>
        /// <param name="coupon"></param>
        /// <param name="maxCoupons"></param>
        public static void TryApplyCoupon(this ShoppingCart cart, Coupon coupon, int maxCoupons = 0)
        {
            #region Track Free Offer ...which cannot be mixed with paid movies

            // Finds the first item with one of these PLUs, or PLU 47 when it is not tagged by a
            // coupon. It is only read by the type 7 spend condition below.
            var freeOfferItem = (cart.Items.Where(x => x.Plu == 24 || x.Plu == 25 || x.Plu == 26 || x.Plu == 37 ||
                                                   (x.Plu == 47 && x.CouponId == null)).FirstOrDefault());

            // Compares the store's Payment_Password with a fixed value. The result is only used
            // together with freeOfferItem in the type 7 condition.
            var isPayAtStore = cart.Store.Payment_Password == "paams" ? true : false;

            #endregion  Track Free Offer

            //check if we can apply this coupon in the cart
            coupon.Hints = new List<string>();
            // validCoupon collects failures instead of returning at once, so several hints can be
            // recorded before the final decision at the end.
            bool validCoupon = true;
            coupon.Discount = null;
            // Uses the same order-type rule as CouponValidate, where a null flag means not
            // allowed, but it records a hint instead of returning.
            if ((cart.OrderTypeId == (int)OrderTypes.Delivery && !coupon.SC.DELVRY.GetValueOrDefault()) ||
                (cart.OrderTypeId == 2 && !coupon.SC.CARRYO.GetValueOrDefault()) ||
                (cart.OrderTypeId == 4 && !coupon.SC.DINEIN.GetValueOrDefault()))
            {
                coupon.Hints.Add(String.Format(ResourceManager.Instance["Resource"]["CouponNotValidForOrderType"],
                    cart.OrderType.LongName)); //OrderTypeId
                validCoupon = false;
            }

            if (cart.Coupons.Count > 0 && maxCoupons > 0 && cart.Coupons.Count >= maxCoupons)
            {
                coupon.Hints.Add(String.Format(ResourceManager.Instance["Resource"]["MaxCouponMessage"],
                    cart.OrderType.LongName)); //OrderTypeId
                validCoupon = false;
            }

            // An ApplyAll coupon covers the whole cart and returns before validCoupon is read. The
            // base is the sum of every item's SoldPrice, with null prices skipped. regular_price
            // is a threshold that must be strictly exceeded: with a regular_price of 30, a total
            // of 45 qualifies, while a total of 30 leaves Discount null.
            if (coupon.ApplyAll)
            {
                var validPLUSubTotal = cart.Items.Sum(i => i.SoldPrice);
                if (validPLUSubTotal.HasValue && validPLUSubTotal.Value > decimal.Zero &&
                    (!coupon.SC.regular_price.HasValue ||
                     coupon.SC.regular_price.GetValueOrDefault() < validPLUSubTotal.Value))
                {
                    if (coupon.SC.percentage.GetValueOrDefault())
                        coupon.Discount = decimal.MinusOne *
                                          GetDiscountByPercentage(coupon, validPLUSubTotal.Value);
                    else
                        coupon.Discount = decimal.MinusOne *
                                          GetDiscountByFixedAmount(coupon, validPLUSubTotal.Value);
                    return;
                }

                coupon.Discount = null;
                return;
            }

            // A type 11 coupon with a parent needs that parent in the cart with no hints.
            // Otherwise the method returns with a null Discount and leaves any items already
            // tagged with this coupon unchanged.
            if (coupon.SC.coupon_type_id == 11 && coupon.SC.ParentCouponId.HasValue)
            {
                var ParentCoupon = cart.Coupons.FirstOrDefault(c => c.SC.id == coupon.SC.ParentCouponId);
                if (ParentCoupon == null)
                {
                    coupon.Discount = null;
                    return;
                }

                if (ParentCoupon.Hints != null && ParentCoupon.Hints.Count > 0)
                {
                    coupon.Discount = null;
                    return;
                }
            }

            // Each range or list check tests its requirement and, on success, tags qualifying
            // items with this coupon through AddValidItems. After the first failure the remaining
            // checks are skipped, so only one requirement hint is added. This first range check
            // runs even when the order-type or max-coupon checks have already failed.
            if (coupon.SC.required_plu_range1_qty.HasValue &&
                !cart.OrderHasRequiredPluRangeCheck(coupon, coupon.SC.required_plu_range1_low,
                    coupon.SC.required_plu_range1_high, coupon.SC.required_plu_range1_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_range2_qty.HasValue &&
                !cart.OrderHasRequiredPluRangeCheck(coupon, coupon.SC.required_plu_range2_low,
                    coupon.SC.required_plu_range2_high, coupon.SC.required_plu_range2_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_range3_qty.HasValue &&
                !cart.OrderHasRequiredPluRangeCheck(coupon, coupon.SC.required_plu_range3_low,
                    coupon.SC.required_plu_range3_high, coupon.SC.required_plu_range3_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_range4_qty.HasValue &&
                !cart.OrderHasRequiredPluRangeCheck(coupon, coupon.SC.required_plu_range4_low,
                    coupon.SC.required_plu_range4_high, coupon.SC.required_plu_range4_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_list1_qty.HasValue &&
                !cart.OrderHasRequiredPluListCheck(coupon, coupon.SC.required_plu_list1,
                    coupon.SC.required_plu_list1_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_list2_qty.HasValue &&
                !cart.OrderHasRequiredPluListCheck(coupon, coupon.SC.required_plu_list2,
                    coupon.SC.required_plu_list2_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_list3_qty.HasValue &&
                !cart.OrderHasRequiredPluListCheck(coupon, coupon.SC.required_plu_list3,
                    coupon.SC.required_plu_list3_qty.Value))
                validCoupon = false;

            if (validCoupon && coupon.SC.required_plu_list4_qty.HasValue &&
                !cart.OrderHasRequiredPluListCheck(coupon, coupon.SC.required_plu_list4,
                    coupon.SC.required_plu_list4_qty.Value))
                validCoupon = false;

            // Customer qualified spend

            if (validCoupon && coupon.SC.coupon_type_id == 6)
            {
                // Type 6 compares net spend. It adds the SoldPrice of items not tagged with this
                // coupon and every coupon's Discount, which is negative. This coupon's own
                // Discount is null at this point, so Sum skips it. With other items at 40 and
                // other discounts of -5, the base is 35, so a regular_price of 25 qualifies.
                var validPLUSubTotal =
                    cart.Items.Where(i => i.CouponId != coupon.Id).Sum(i => i.SoldPrice) +
                    cart.Coupons.Sum(c => c.Discount); // should add all other discounts
                if (validPLUSubTotal.HasValue && validPLUSubTotal.Value > decimal.Zero &&
                    (!coupon.SC.regular_price.HasValue ||
                     coupon.SC.regular_price.GetValueOrDefault() < validPLUSubTotal.Value))
                {
                    // The tagged items become free. They are then untagged, which lets later range
                    // and list checks match them again, and the return skips CalcalateDiscount.
                    coupon.Discount = decimal.MinusOne *
                                      cart.Items.Where(i => i.CouponId == coupon.Id).Sum(i => i.SubTotal);
                    cart.Items.Where(i => i.CouponId == coupon.Id).ToList().ForEach(i => i.CouponId = null);
                    return;
                }
                else
                {
                    validCoupon = false;
                }
            }
            else if (validCoupon && coupon.SC.coupon_type_id == 7 &&
                     (cart.SubTotal - coupon.SC.maximum_discount >= coupon.SC.regular_price ||
                      (isPayAtStore && freeOfferItem != null)))
            {
                // This branch is entered when cart.SubTotal minus maximum_discount reaches
                // regular_price, or when the store is pay-at-store and a free-offer item exists. A
                // null in that nullable arithmetic makes the comparison false. A SubTotal of 50, a
                // maximum_discount of 10 and a regular_price of 35 give 40 >= 35. If the test
                // fails, the branch is skipped with validCoupon unchanged.
                var validPLUSubTotal =
                    cart.Items.Where(i => i.CouponId != coupon.Id).Sum(i => i.SoldPrice) +
                    cart.Coupons.Sum(c => c.Discount); // should add all other discounts

                if (validPLUSubTotal.HasValue && validPLUSubTotal.Value > decimal.Zero)
                {
                    // Unlike type 6, the tagged items keep their CouponId here.
                    coupon.Discount = decimal.MinusOne *
                                      cart.Items.Where(i => i.CouponId == coupon.Id)
                                          .Sum(i => i.SubTotal);
                    return;
                }
                else
                {
                    validCoupon = false;
                }
            }
            else if (validCoupon && coupon.SC.coupon_type_id == 12)
            {
                // Type 12 gathers candidates from every configured range and list. Range matches
                // ignore CouponId tags, while list matches exclude items tagged by other coupons.
                // An item that matches several ranges or lists appears more than once. The first
                // range assigns the list rather than appending to it.
                List<CartItem> validItems = new List<CartItem>();
                if (coupon.SC.required_plu_range1_low.HasValue)
                    validItems = cart.OrderPluRangeCheck(coupon, coupon.SC.required_plu_range1_low,
                        coupon.SC.required_plu_range1_high);
                if (coupon.SC.required_plu_range2_low.HasValue)
                    validItems.AddRange(cart.OrderPluRangeCheck(coupon, coupon.SC.required_plu_range2_low,
                        coupon.SC.required_plu_range2_high));
                if (coupon.SC.required_plu_range3_low.HasValue)
                    validItems.AddRange(cart.OrderPluRangeCheck(coupon, coupon.SC.required_plu_range3_low,
                        coupon.SC.required_plu_range3_high));
                if (coupon.SC.required_plu_range4_low.HasValue)
                    validItems.AddRange(cart.OrderPluRangeCheck(coupon, coupon.SC.required_plu_range4_low,
                        coupon.SC.required_plu_range4_high));


                validItems.AddRange(cart.OrderPluListCheck(coupon,
                    coupon.SC.required_plu_list1));
                validItems.AddRange(cart.OrderPluListCheck(coupon,
                    coupon.SC.required_plu_list2));
                validItems.AddRange(cart.OrderPluListCheck(coupon,
                    coupon.SC.required_plu_list3));
                validItems.AddRange(cart.OrderPluListCheck(coupon,
                    coupon.SC.required_plu_list4));


                validItems = coupon.ValidateCouponTags(validItems);

                // Compares the number of lines, not the sum of Qty, with CouponType12MinQty. An
                // empty value means 0, and a non-numeric value makes int.Parse throw. Nothing is
                // tagged here, so the discount later uses whatever the requirement checks above
                // tagged.
                if (validItems.Count() < int.Parse(string.IsNullOrEmpty(coupon.SC.CouponType12MinQty) ? "0" : coupon.SC.CouponType12MinQty))
                {
                    validCoupon = false;
                }
            }

            // On failure every item tagged with this coupon is released, including items tagged by
            // requirement checks that passed earlier.
            if (!validCoupon)
            {
                foreach (var invalidCartItem in cart.Items.Where(i => i.CouponId == coupon.Id))
                    invalidCartItem.CouponId = null;
            }
            else
            {
                // CalcalateDiscount reads the tagged items, so all tagging must be finished before
                // this call.
                coupon.CalcalateDiscount(cart);
            }
        }

        /// <summary>
        /// Candidates are items with no coupon, or already tagged with this one, whose own PLU or
        /// specialty item's PLU lies in the inclusive range. Low and high are read with .Value, so
        /// both must be set whenever a quantity is configured. Items are sorted cheapest first
        /// unless PriceSort is "HIGH2LOW", and that order decides which items AddValidItems tags
        /// first.
        /// </summary>
        private static bool OrderHasRequiredPluRangeCheck(this ShoppingCart cart, Coupon coupon, int? rangePluLow,
            int? rangePluHigh, int rangeQty)
        {
            var validItems = cart.Items.Where(i => (!i.CouponId.HasValue || i.CouponId == coupon.Id) &&
                                                ((i.Plu >= rangePluLow.Value && i.Plu <= rangePluHigh.Value) ||
                                                    (i.SpecialtyItem != null &&
                                                     i.SpecialtyItem.Plu >= rangePluLow.Value &&
                                                     i.SpecialtyItem.Plu <= rangePluHigh.Value)))
                                    .OrderBy(i => i.SoldPrice);
            if (coupon.SC.PriceSort != null)
            {
                if (coupon.SC.PriceSort == "HIGH2LOW")
                {
                    validItems = validItems.OrderByDescending(i => i.SoldPrice);
                }
            }

            var eligibleItems = coupon.ValidateCouponTags(validItems.ToList());
            var validCount = eligibleItems.Sum(p => p.Qty);
            // When no units match, the coupon's own OfferHint is used if present, and a generic
            // message otherwise.
            if (validCount == 0)
            {
                if (!string.IsNullOrEmpty(coupon.SC.OfferHint))
                {
                    coupon.Hints.Add(coupon.SC.OfferHint);
                }
                else
                {
                    coupon.Hints.Add(ResourceManager.Instance["Resource"]["NoValidItemFoundForTheCoupon"]);
                }

                return false;
            }

            // When some units match but not enough, the hint reports the required quantity: with
            // rangeQty 3 and two matching units, it shows 3.
            if (validCount < rangeQty)
            {
                coupon.Hints.Add(string.Format(ResourceManager.Instance["Resource"]["CouponNotValidForOrderQty"], rangeQty));
                return false;
            }

            // Tags exactly rangeQty units. With rangeQty 2 and lines of Qty 1 at 5 and Qty 3 at 8,
            // the first line is tagged. The second is split so that one unit stays tagged and two
            // move to a new untagged line.
            cart.AddValidItems(coupon, eligibleItems, rangeQty);
            return true;
        }

        /// <summary>
        /// Drops specialty items when ExcludeSpeciality is set, and items whose Product SubCategory
        /// is "Big Square" when ExcludeBSD is set; items with a null Product are kept. Either
        /// filter re-sorts ascending by SoldPrice, so a HIGH2LOW order from the caller is replaced
        /// whenever a flag is on.
        /// </summary>
        private static List<CartItem> ValidateCouponTags(this Coupon coupon, List<CartItem> validItems)
        {
            if (coupon.SC.ExcludeSpeciality)
                validItems = validItems.Where(p => p.SpecialtyItem == null).OrderBy(i => i.SoldPrice).ToList();

            if (coupon.SC.ExcludeBSD)
                validItems = validItems.Where(p => p.Product?.SubCategory != "Big Square").OrderBy(i => i.SoldPrice)
                    .ToList();

            return validItems;
        }

        /// <summary>
        /// Returns every item whose own PLU or specialty PLU is in the inclusive range. It does so
        /// regardless of CouponId and without sorting.
        /// </summary>
        private static List<CartItem> OrderPluRangeCheck(this ShoppingCart cart, Coupon coupon, int? rangePluLow,
            int? rangePluHigh)
        {
            return cart.Items.Where(p => (p.Plu >= rangePluLow.Value && p.Plu <= rangePluHigh.Value) ||
                                                    (p.SpecialtyItem != null &&
                                                    p.SpecialtyItem.Plu >= rangePluLow.Value &&
                                                    p.SpecialtyItem.Plu <= rangePluHigh.Value)).ToList();
        }

        /// <summary>
        /// An empty list imposes no requirement and tags nothing. The string is a comma-separated
        /// list of PLUs with an optional trailing comma, so "101,102," becomes 101 and 102. Any
        /// non-integer entry makes int.Parse throw a FormatException.
        /// </summary>
        private static bool OrderHasRequiredPluListCheck(this ShoppingCart cart, Coupon coupon, string listPlus,
            int listQty)
        {
            if (string.IsNullOrEmpty(listPlus)) return true;
            listPlus = listPlus.TrimEnd(',');
            var requiredPlus = listPlus.Split(',').Select(a => int.Parse(a)).ToArray();

            var validItems = cart.Items.Where(i => !i.CouponId.HasValue || i.CouponId == coupon.Id)
                .Where(i => requiredPlus.Contains(i.Plu) ||
                            (i.SpecialtyItem != null && requiredPlus.Contains(i.SpecialtyItem.Plu)))
                .OrderBy(i => i.SoldPrice);

            if (coupon.SC.PriceSort != null)
            {
                if (coupon.SC.PriceSort == "HIGH2LOW")
                {
                    validItems = validItems.OrderByDescending(i => i.SoldPrice);
                }
            }

            var eligibleItems = coupon.ValidateCouponTags(validItems.ToList());

            var validCount = eligibleItems.Sum(p => p.Qty);

            if (validCount < listQty)
            {
                // The hint names each required PLU's product in this store, joined by ", " and
                // wrapped in parentheses. PLUs with no product are left out, and if none are found
                // the parentheses are empty. Each PLU costs one repository lookup.
                string plusString = null;
                foreach (var plu in requiredPlus)
                {
                    var product = Uow.Instance.Repo<IProductDataRepository<Product>>()
                        .GetByStoreAndPlu(cart.Store, plu).FirstOrDefault();
                    if (product != null)
                    {
                        if (plusString != null)
                            plusString += ", ";
                        plusString += product.name;
                    }
                }

                coupon.Hints.Add(string.Format(ResourceManager.Instance["Resource"]["AddItemToQualifyForCoupon"], listQty, "(" + plusString + ")"));
                return false;
            }

            // For type 10 the candidates are re-sorted by DefaultPrice. When more than three of
            // them have PLU 1143, only those items are passed on, reordered by interleaving the
            // cheaper and dearer halves.
            if (coupon.SC.coupon_type_id == 10)
            {
                eligibleItems = eligibleItems.OrderBy(i => i.DefaultPrice).ToList();
                var pepsaList = eligibleItems.Where(i => i.Plu == 1143).OrderBy(i => i.DefaultPrice).ToList();
                if (pepsaList.Count > 3)
                {
                    // Four such items priced a<b<c<d split into [a,b] and [c,d] and interleave as
                    // a,c,b,d. With five items, halfLen is 2, giving [a,b] and [c,d,e] and the
                    // order a,c,b,d,e.
                    var halfLen = pepsaList.Count / 2;
                    var firstHalf = new List<CartItem>();
                    var secondHalf = new List<CartItem>();
                    var interleaved = new List<CartItem>();

                    for (int i = 0; i < halfLen; i++)
                        firstHalf.Add(pepsaList[i]);

                    for (int i = halfLen; i < pepsaList.Count; i++)
                        secondHalf.Add(pepsaList[i]);

                    int j;
                    for (j = 0; j < firstHalf.Count || j < secondHalf.Count; j++)
                    {
                        if (j < firstHalf.Count)
                            interleaved.Add(firstHalf[j]);
                        if (j < secondHalf.Count)
                            interleaved.Add(secondHalf[j]);
                    }

                    cart.AddValidItems(coupon, interleaved, listQty);
                    return true;
                }
            }

            cart.AddValidItems(coupon, eligibleItems, listQty);
            return true;
        }

        /// <summary>
        /// Uses the same candidate selection and sorting as OrderHasRequiredPluListCheck, but with
        /// no quantity test, no tag filters and no tagging. An empty list string yields no items.
        /// </summary>
        private static List<CartItem> OrderPluListCheck(this ShoppingCart cart, Coupon coupon, string listPlus)
        {
            if (string.IsNullOrEmpty(listPlus)) return new List<CartItem>();
            listPlus = listPlus.TrimEnd(',');
            var requiredPlus = listPlus.Split(',').Select(a => int.Parse(a)).ToArray();

            var validItems = cart.Items.Where(i => (!i.CouponId.HasValue || i.CouponId == coupon.Id))
                .Where(i => (requiredPlus.Contains(i.Plu) ||
                             (i.SpecialtyItem != null && requiredPlus.Contains(i.SpecialtyItem.Plu))))
                .OrderBy(i => i.SoldPrice);

            if (coupon.SC.PriceSort != null)
            {
                if (coupon.SC.PriceSort == "HIGH2LOW")
                {
                    validItems = validItems.OrderByDescending(i => i.SoldPrice);
                }
            }

            return validItems.ToList();
        }

        /// <summary>
        /// Walks validItems in the given order and tags whole lines until max units are covered. A
        /// line that would overshoot is split, and the surplus goes to a new untagged CartItem
        /// appended to cart.Items. Each caller here passes a separate list, so appending to
        /// cart.Items does not disturb the loop.
        /// </summary>
        private static void AddValidItems(this ShoppingCart cart, Coupon coupon, IEnumerable<CartItem> validItems,
            int max)
        {
            var openedslots = 0;
            foreach (var cartItem in validItems)
            {
                if (openedslots + cartItem.Qty > max)
                {
                    // With max 3, openedslots 0 and a line of Qty 5, childQty is 5 + 0 - 3 = 2,
                    // and the original line keeps 3.
                    var childQty = cartItem.Qty + openedslots - max;
                    var childItem = new CartItem()
                    {
                        Id = Guid.NewGuid(),
                        Plu = cartItem.Plu,
                        SPPlu = cartItem.SPPlu,
                        Items = cartItem.Items,
                        Qty = childQty
                    };
                    childItem.SetStore(cart.Store.id, true, cart.OrderTypeId, cart.ZoneTaxRates);
                    cart.Items.Add(childItem);
                    cartItem.Qty = cartItem.Qty - childQty;
                    // The original line's SoldPrice and SubTotal both become its old SubTotal
                    // minus the child's SubTotal as set up by SetStore. A line of 50 with a child
                    // at 20 becomes 30.
                    cartItem.SoldPrice = cartItem.SubTotal = cartItem.SubTotal - childItem.SubTotal;
                }

                // After a split the line fits exactly, so it is tagged, openedslots reaches max,
                // and the check below ends the loop.
                if (openedslots < max)
                {
                    cartItem.CouponId = coupon.Id;
                    openedslots += cartItem.Qty;
                }

                if (openedslots >= max)
                    break;
            }
        }
    }
}
