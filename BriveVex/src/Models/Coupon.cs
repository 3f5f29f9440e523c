/*
 * Coupon line in the cart, backed by a SmartCoupon that SetStore looks up among the store's online
 * coupons by promo code. SetStore may also pick a hot-deals product for DescriptorPlu and, when
 * setPrice is true, sets the four tax flags and rates that ItemTax applies to Discount. ApplyAll
 * and Qty read the SmartCoupon's required quantities. Items holds the cart items linked to this
 * coupon, which CartViewModel sets by matching CouponId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web.Mvc;
using System.Xml.Serialization;
using BRASALIX.Models;


namespace BriveVex.Models
{
    public class Coupon : ICartItem
    {
        public Guid Id { get; set; }
        public string PromoCode { get; set; }
        public string SingleUseCode { get; set; }
        public int? DescriptorPlu { get; set; }
        public decimal? Discount { get; set; }
        /// <summary>
        /// Set to true only by Copy.
        /// </summary>
        public bool Copied { get; set; }

        /// <summary>
        /// Tax1 to Tax4 say which of the four tax slots apply; TaxRate1 to TaxRate4 hold each
        /// slot's rate, or 0 when the flag is off. SetStore sets both.
        /// </summary>
        public bool Tax1 { get; set; }
        public bool Tax2 { get; set; }
        public bool Tax3 { get; set; }
        public bool Tax4 { get; set; }


        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }

        public Guid GroupCouponId { get; set; }
        public int Calorie { get; set; }

        /// <summary>
        /// Each slot is rounded to cents on its own before summing, using Math.Round's default
        /// round-half-to-even rule. E.g. Discount 10, TaxRate1 0.0625 and TaxRate2 0.01 give 0.625,
        /// which rounds to 0.62, plus 0.10, for a total of 0.72. No discount gives 0.
        /// </summary>
        [XmlIgnore]
        public decimal ItemTax
        {
            get
            {
                if (!Discount.HasValue) return 0;
                var tax1 = Math.Round(this.TaxRate1 * Discount.Value, 2);
                var tax2 = Math.Round(this.TaxRate2 * Discount.Value, 2);
                var tax3 = Math.Round(this.TaxRate3 * Discount.Value, 2);
                var tax4 = Math.Round(this.TaxRate4 * Discount.Value, 2);
                return tax1 + tax2 + tax3 + tax4;
            }
        }

        public List<string> Hints { get; set; }

        /// <summary>
        /// True only when a SmartCoupon is loaded and none of its eight required range or list
        /// quantities is set; false when SC is null.
        /// </summary>
        public bool ApplyAll
        {
            get
            {
                if (SC != null && !SC.required_plu_range1_qty.HasValue && !SC.required_plu_range2_qty.HasValue && !SC.required_plu_range3_qty.HasValue && !SC.required_plu_range4_qty.HasValue && !SC.required_plu_list1_qty.HasValue && !SC.required_plu_list2_qty.HasValue && !SC.required_plu_list3_qty.HasValue && !SC.required_plu_list4_qty.HasValue)
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Takes the first list quantity, else the first range quantity, else 0; the other ranges
        /// and lists are ignored.
        /// </summary>
        public int Qty
        {
            get
            {
                if (SC != null)
                    return SC.required_plu_list1_qty ?? SC.required_plu_range1_qty ?? 0;
                return 0;
            }
        }

        [XmlIgnore]
        public IEnumerable<CartItem> Items { get; set; }

        /// <summary>
        /// Resolves SC in two passes. First it looks for an exact case-insensitive match of
        /// PromoCode among the store's online coupons; failing that, for a match that ignores the
        /// first two characters of both codes. A fallback match also needs a hot-deals product
        /// unless the code starts with "HD"; if no product is found, SC stays null and the method
        /// returns without changing other fields.
        /// </summary>
        public void SetStore(Guid storeId, bool setPrice = false, long? OrderTypeId = null, string ZoneRate = null, List<int> dealBuilderPlus = null)
        {
            var repo = Uow.Instance.Repo<IStoreDataRepository<SmartCoupon>>();
            var store = Uow.Instance.RepoOf<Store>().GetById(storeId);
            SC = repo.GetByStore(store, true, true).Where(c => c.available_online == true).FirstOrDefault(c => c.promocode != null && c.promocode.ToUpper() == PromoCode.ToUpper());
            if (SC == null)
            {
                // E.g. PromoCode "XY123" matches a stored "HD123" here, because both compare as
                // "123".
                SC = repo.GetByStore(storeId, true, true).Where(c => c.available_online == true).FirstOrDefault(c => c.promocode != null && c.promocode.Substring(2).ToUpper() == (PromoCode.Length > 2 ? PromoCode.Substring(2).ToUpper() : PromoCode.ToUpper()));

                if (SC == null)
                {
                    return;
                }
                else
                {
                    if (!PromoCode.ToUpper().StartsWith("HD"))
                    {
                        // The product must be in the HotDeals category and have a sub-category
                        // containing the promo's first two letters, e.g. "XY" for "XY123"; its plu
                        // becomes DescriptorPlu.
                        var product = Uow.Instance.Repo<IStoreDataRepository<Product>>().GetByStore(storeId, true, true).FirstOrDefault(p => p.Categories.Contains(ProductCategory.HotDeals.ToString()) && p.SubCategory.Contains(PromoCode.ToUpper().Substring(0, 2)));
                        if (product == null)
                        {
                            SC = null;
                            return;
                        }
                        DescriptorPlu = product.plu;
                    }
                }
            }
            // SC is set by this point. OrderTypeId must have a value when setPrice is true, since
            // the tax query reads OrderTypeId.Value.
            if (setPrice)
            {
                // SingleOrDefault expects at most one tax row for the store and coupon plu; more
                // than one throws.
                var prodtax = Uow.Instance.Repo<IProductDataRepository<ProductTax>>().GetByStoreAndPlu(store, SC.plu).SingleOrDefault();


                // Prefers the tax row for this order type and falls back to the store's first tax
                // row.
                var orderTypeTax = Uow.Instance.Repo<IStoreDataRepository<TaxRate>>().GetByStore(store, true, true).Where(t => t.OrderTypeId == OrderTypeId.Value).FirstOrDefault();
                if (orderTypeTax == null)
                {
                    orderTypeTax = Uow.Instance.Repo<IStoreDataRepository<TaxRate>>().GetByStore(store, true, true).FirstOrDefault();
                }
                // If either row is missing, the tax flags and rates keep their earlier values.
                if (prodtax != null && orderTypeTax != null)
                {
                    var Store = Uow.Instance.RepoOf<Store>().GetById(storeId);
                    if (ZoneRate != null)
                    {
                        // ZoneRate is a comma-separated list of slot numbers; a slot is on only
                        // when it is listed and the product is taxable in it. E.g. "1,3" with
                        // product flags 1, 2 and 3 turns on only Tax1 and Tax3. Entries are
                        // compared exactly, so " 3" with a space does not match.
                        var zoneTax = ZoneRate.Split(',');
                        Tax1 = false;
                        Tax2 = false;
                        Tax3 = false;
                        Tax4 = false;
                        foreach (var item in zoneTax)
                        {
                            if (item == "1")
                                if (prodtax.taxRate1) { Tax1 = true; }
                            if (item == "2")
                                if (prodtax.taxRate2) { Tax2 = true; }
                            if (item == "3")
                                if (prodtax.taxRate3) { Tax3 = true; }
                            if (item == "4")
                                if (prodtax.taxRate4) { Tax4 = true; }
                        }
                    }
                    else if (!AppSettings.SpecialTaxRateStates.Contains(Store.Address.State))
                    {
                        Tax1 = prodtax.taxRate1;
                        Tax2 = prodtax.taxRate2;
                        Tax3 = prodtax.taxRate3;
                        Tax4 = prodtax.taxRate4;
                    }
                    else //special tax states do not apply the second tax
                    {
                        Tax1 = prodtax.taxRate1;
                        Tax2 = false;
                        Tax3 = prodtax.taxRate3;
                        Tax4 = prodtax.taxRate4;
                    }
                    // A slot's rate comes from the chosen order-type row when its flag is on and
                    // is 0 otherwise, so ItemTax adds only the active slots.
                    this.TaxRate1 = Tax1 ? orderTypeTax.taxRate1 : 0;
                    this.TaxRate2 = Tax2 ? orderTypeTax.taxRate2 : 0;
                    this.TaxRate3 = Tax3 ? orderTypeTax.taxRate3 : 0;
                    this.TaxRate4 = Tax4 ? orderTypeTax.taxRate4 : 0;
                }
            }

        }
        /// <summary>
        /// Null until SetStore finds a match; ApplyAll and Qty read it.
        /// </summary>
        [XmlIgnore]
        public SmartCoupon SC { get; internal set; }


        /// <summary>
        /// Returns a coupon marked Copied, with the code upper-cased, the same SmartCoupon
        /// reference and the tax flags and rates copied. Id, Discount, DescriptorPlu,
        /// SingleUseCode, Hints and Items are left at their defaults.
        /// </summary>
        public Coupon Copy()
        {
            return new Coupon()
            {
                PromoCode = this.PromoCode.ToUpper(),
                SC = this.SC,
                TaxRate1 = this.TaxRate1,
                TaxRate2 = this.TaxRate2,
                TaxRate3 = this.TaxRate3,
                TaxRate4 = this.TaxRate4,
                Tax1 = this.Tax1,
                Tax2 = this.Tax2,
                Tax3 = this.Tax3,
                Tax4 = this.Tax4,
                Copied = true
            };
        }
    }
}
