/*
 * Flat coupon entity holding a store and PLU, a parent coupon id, validity dates, price and
 * discount values, flags for order types and weekdays, and four PLU lists plus four PLU ranges,
 * each with its own quantity. Most flags are nullable bools, so a row can leave one unset as
 * distinct from false.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's coupon or deal. required_plu_listN is a comma-separated PLU list and
    /// required_plu_rangeN a PLU range, each needing its _qty items. Kept free of navigations: it is
    /// XML-serialized with the cart.
    /// </summary>
    public class SmartCoupon : IStoreData, IProductData
    {
        [Key]
        public long id { get; set; }
        public Guid storeId { get; set; }
        public int plu { get; set; }
        public long? ParentCouponId { get; set; }
        public DateTime active_on { get; set; }
        public DateTime? deactived_on { get; set; }
        public DateTime created_on { get; set; }
        public int coupon_type_id { get; set; }
        public string promocode { get; set; }
        public string coupon_description_web { get; set; }
        public string OfferHint { get; set; }
        public string PriceSort { get; set; }
        public string default_items { get; set; }
        public string CouponType12MinQty { get; set; }
        /// <summary>
        /// A second date pair beside active_on and deactived_on; both pairs exist on every row.
        /// </summary>
        public DateTime coupon_start_date { get; set; }
        public DateTime coupon_end_date { get; set; }
        /// <summary>
        /// coupon_price, regular_price and maximum_discount are nullable, so a missing amount stays
        /// null rather than 0.
        /// </summary>
        public decimal? coupon_price { get; set; }
        public decimal? regular_price { get; set; }
        public decimal? maximum_discount { get; set; }
        public bool? percentage { get; set; }
        public bool? available_online { get; set; }
        /// <summary>
        /// DELVRY, CARRYO and DINEIN are nullable and independent, so any mix of them can be set.
        /// </summary>
        public bool? DELVRY { get; set; }
        public bool? CARRYO { get; set; }
        public bool? DINEIN { get; set; }
        /// <summary>
        /// One nullable flag per weekday, Sunday through Saturday.
        /// </summary>
        public bool? sunday { get; set; }
        public bool? monday { get; set; }
        public bool? tuesday { get; set; }
        public bool? wednesday { get; set; }
        public bool? thursday { get; set; }
        public bool? friday { get; set; }
        public bool? saturday { get; set; }
        public bool? limit_one_per_customer { get; set; }
        public bool? AutoOrder { get; set; }
        /// <summary>
        /// allowed_multiple and the flags after it are plain bools and default to false.
        /// </summary>
        public bool allowed_multiple { get; set; }
        public bool allowed_with_other_offer { get; set; }
        public bool use_dealbuilder { get; set; }
        public bool IsMobileUseOnly { get; set; }
        public bool ExcludeBSD { get; set; }
        public bool ExcludeSpeciality { get; set; }
        /// <summary>
        /// Example: required_plu_list1 "101,102,103" with required_plu_list1_qty 2 asks for two
        /// items from those three PLUs.
        /// </summary>
        public string required_plu_list1 { get; set; }
        public int? required_plu_list1_qty { get; set; }
        public string required_plu_list2 { get; set; }
        public int? required_plu_list2_qty { get; set; }
        public string required_plu_list3 { get; set; }
        public int? required_plu_list3_qty { get; set; }
        public string required_plu_list4 { get; set; }
        public int? required_plu_list4_qty { get; set; }
        /// <summary>
        /// Example: range1 low 200, high 299, qty 1 asks for one item with a PLU in that range;
        /// each bound and quantity may be null.
        /// </summary>
        public int? required_plu_range1_low { get; set; }
        public int? required_plu_range1_high { get; set; }
        public int? required_plu_range1_qty { get; set; }
        public int? required_plu_range2_low { get; set; }
        public int? required_plu_range2_high { get; set; }
        public int? required_plu_range2_qty { get; set; }
        public int? required_plu_range3_low { get; set; }
        public int? required_plu_range3_high { get; set; }
        public int? required_plu_range3_qty { get; set; }
        public int? required_plu_range4_low { get; set; }
        public int? required_plu_range4_high { get; set; }
        public int? required_plu_range4_qty { get; set; }
    }
}
