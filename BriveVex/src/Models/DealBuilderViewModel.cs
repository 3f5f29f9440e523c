/*
 * Builds a deal from a root coupon and its active descendant coupons. The constructor collects the
 * coupon tree and turns each coupon's default_items text into DealItem entries, looked up in the
 * product list. It then builds one CartItem per DealItem in OrderItems, along with the specialty
 * and subcategory choices offered for it. AddDealItem is the only place Items grows, and the
 * constructor reads the entry it just added through a running index. DealModel only holds a
 * current deal.
 */
namespace BriveVex.Models
{
    using BRASALIX.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using System.Xml.Serialization;

    public class DealModel
    {

        public DealBuilderViewModel CurrentDeal { get; set; }
        /// <summary>
        /// Returns CurrentDeal as it is; both branches give the same value, which is null when none
        /// is set.
        /// </summary>
        public DealBuilderViewModel Set()
        {

            if (this.CurrentDeal != null)
            {
                return this.CurrentDeal;
            }
            return null;
        }
    }

    public class DealItem
    {

        public string Category { get; set; }

        public string SubCategory { get; set; }

        public string Size { get; set; }

        public int BasePlu { get; set; }

        /// <summary>
        /// Zero means no specialty PLU; the constructor chooses how to build the cart item by
        /// whether this is zero.
        /// </summary>
        public int SPPlu { get; set; }

        public bool IsParentItem { get; set; }

        public bool AutoOrder { get; set; }

        /// <summary>
        /// Set only when the default_items entry ends in a colon list after the dash, e.g.
        /// "202-5:6" gives [5, 6]; otherwise it stays null.
        /// </summary>
        public List<int> ChildItems { get; set; }

        /// <summary>
        /// 1-based position in Items at the moment AddDealItem added the entry.
        /// </summary>
        public int DealItemId { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>
        /// Id of the coupon whose default_items produced this entry, kept as text and parsed back
        /// with long.Parse when the cart item is built.
        /// </summary>
        public string CouponId { get; set; }

        public List<SelectListItem> SpecialtySelection { get; set; }

        public List<SelectListItem> SubCategorySelection { get; set; }

        public bool NoBuilder { get; set; }

        /// <summary>
        /// PLUs allowed for this slot, read from the coupon's required_plu_list property; empty
        /// when none applies. Used to narrow SubCategorySelection.
        /// </summary>
        public string[] pluList { get; set; }
    }

    public class DealBuilderViewModel
    {
        /// <summary>
        /// Set only by the building constructor, from the root coupon's web description, and left
        /// out of XML serialization.
        /// </summary>
        [XmlIgnore]
        public string DealName { get; private set; }

        public string PromoCode { get; set; }

        public List<DealItem> Items { get; set; }

        public List<CartItem> OrderItems { get; set; }

        public List<SmartCoupon> SmartCoupons { get; set; }

        public Guid StoreId { get; set; }

        public bool IsChildItem { get; set; }

        /// <summary>
        /// Leaves every list null; only the other constructor fills Items, OrderItems and
        /// SmartCoupons.
        /// </summary>
        public DealBuilderViewModel()
        {
        }

        public int DealId { get; set; }

        public decimal? CouponPrice { get; set; }

        /// <summary>
        /// Starts the walk from the active direct children of coupon id and appends all active
        /// descendants after whatever coupons already holds.
        /// </summary>
        private void getCoupons(long id, List<SmartCoupon> coupons, IEnumerable<SmartCoupon> cpnList)
        {
            this.SetChildCoupons(coupons, cpnList.Where(s =>
            s.ParentCouponId == id && s.deactived_on == null).ToList(), cpnList);
        }
        /// <summary>
        /// Appends this level, gathers the active children of every coupon in it, and recurses on
        /// them until a level has none. For example, root 7 with children 8 and 9 and a grandchild
        /// 10 under 8 ends as [7, 8, 9, 10].
        /// </summary>
        private void SetChildCoupons(List<SmartCoupon> coupons, List<SmartCoupon> firstChildCoupons, IEnumerable<SmartCoupon> cpnList)
        {
            List<SmartCoupon> childCoupons = new List<SmartCoupon>();

            foreach (SmartCoupon item in firstChildCoupons)
            {
                coupons.Add(item);
                childCoupons.AddRange(cpnList.Where(p =>
                p.ParentCouponId == item.id && p.deactived_on == null).ToList());
            }

            if (childCoupons.Count > 0)
            {
                this.SetChildCoupons(coupons, childCoupons, cpnList);
            }
        }

        /// <summary>
        /// id must name a coupon in cpnList. The first loop encodes each default_items entry as a
        /// dictionary key, the second decodes each key into a DealItem, and the third builds the
        /// matching cart item.
        /// </summary>
        public DealBuilderViewModel(int id, IEnumerable<Product> prodList
            , IEnumerable<SmartCoupon> cpnList, Guid StoreId)
        {
            this.DealId = id;
            List<SmartCoupon> coupons = new List<SmartCoupon>();
            this.StoreId = StoreId;
            // The coupon with this id goes first, so coupons[0] below is the root. If no coupon
            // matches, null is stored and reading cpn below throws.
            coupons.Add(cpnList.Where(s => s.id == id).FirstOrDefault());
            this.getCoupons(id, coupons, cpnList);
            this.SmartCoupons = new List<SmartCoupon>();
            this.SmartCoupons.AddRange(coupons);
            SmartCoupon cpn = coupons[0];
            this.DealName = cpn.coupon_description_web;
            this.CouponPrice = cpn.coupon_price;
            this.Items = new List<DealItem>();
            this.OrderItems = new List<CartItem>();
            // Index into Items of the entry being read. It follows Items, so an entry for which
            // AddDealItem adds nothing sets nothing; the bounds checks cover that.
            int dealItemIndex = 0;
            Dictionary<string, string> items = new Dictionary<string, string>();
            string pType = string.Empty;
            // Never reset inside the loop, so once a child coupon has AutoOrder true, that
            // coupon's entries and those of all later coupons carry True.
            bool AO = false;
            int i = 0;
            foreach (SmartCoupon cpItem in coupons)
            {

                // The root coupon (no parent) tags its entries "P"; child coupons tag theirs "c".
                if (cpItem.ParentCouponId == null) { pType = "P"; } else { pType = "c"; if (cpItem.AutoOrder != null) { if ((bool)cpItem.AutoOrder) { AO = true; } } }
                // With several coupons the promo codes are joined with '|' in coupon order, e.g.
                // "A|B|C"; a single coupon's code is taken as it is.
                if (coupons.Count > 1) { if (!string.IsNullOrEmpty(this.PromoCode)) { this.PromoCode = this.PromoCode + "|" + cpItem.promocode; } else { this.PromoCode = cpItem.promocode; } } else { this.PromoCode = cpItem.promocode; }
                if (!string.IsNullOrEmpty(cpItem.default_items))
                {
                    foreach (string item in cpItem.default_items.Split('|').ToList())
                    {
                        // The prefix is the 1-based entry count, which keeps keys unique even when
                        // two coupons list the same PLU.
                        i = items.Count + 1;
                        // Encodes "plu*type~AO" and keeps the text between the first and second
                        // dash as a suffix. On root coupon 7, "101" becomes "1_101*P~False" and
                        // "202-305" becomes "2_202*P~False-305", each with value "7".
                        if (!item.Contains('-'))
                        {
                            items.Add(i.ToString() + "_" + item + "*" + pType + "~" + AO.ToString(), cpItem.id.ToString());
                        }
                        else
                        {
                            string plu = item.Split('-')[0] + "*" + pType + "~" + AO.ToString() + "-" + item.Split('-')[1];
                            items.Add(i.ToString() + "_" + plu, cpItem.id.ToString());
                        }
                    }
                }
            }
            foreach (KeyValuePair<string, string> kvp in items)
            {
                // Every key starts with the count prefix, so this test never skips one.
                if (kvp.Key.Trim().Length > 0)
                {
                    // Drops the count prefix and splits off the suffix: "2_202*P~False-305" gives
                    // ["202*P~False", "305"].
                    string[] splitStr = kvp.Key.Split('_')[1].Split('-');
                    string baseStr = null;
                    List<int> cItems = null;
                    if (splitStr.Length > 1)
                    {
                        this.AddDealItem(splitStr[0], 1, prodList, kvp.Value);
                        // With no colon, a numeric suffix becomes the specialty PLU (305 above),
                        // "SP" makes the base PLU its own specialty PLU, and any other suffix
                        // leaves SPPlu at 0.
                        if (kvp.Key.Split(':').Length == 1)
                        {
                            baseStr = splitStr[0].Split('*')[0];
                            int outInt = 0;
                            bool IsInt = int.TryParse(splitStr[1], out outInt);
                            if (IsInt && dealItemIndex < this.Items.Count) { this.Items[dealItemIndex].SPPlu = outInt; }
                            else if (splitStr[1] == "SP" && dealItemIndex < this.Items.Count) { this.Items[dealItemIndex].SPPlu = int.Parse(baseStr); }
                        }
                        else
                        {
                            // A colon list such as "5:6" makes the base PLU the specialty PLU and
                            // becomes ChildItems [5, 6].
                            baseStr = splitStr[0].Split('*')[0];
                            if (dealItemIndex < this.Items.Count) { this.Items[dealItemIndex].SPPlu = int.Parse(baseStr); }
                            cItems = splitStr[1].Split(':').Select(m => int.Parse(m)).ToList();
                        }
                    }
                    else
                    {
                        this.AddDealItem(splitStr[0], 1, prodList, kvp.Value);
                        baseStr = splitStr[0].Split('*')[0];
                    }
                    // ChildItems stays null for every entry except the colon case.
                    if (dealItemIndex < this.Items.Count)
                    {
                        this.Items[dealItemIndex].BasePlu = int.Parse(baseStr);
                        this.Items[dealItemIndex].ChildItems = cItems;
                    }
                    dealItemIndex = this.Items.Count;
                }
            }
            dealItemIndex = 0;
            // Adds exactly one cart item per DealItem, so OrderItems[n] belongs to Items[n].
            foreach (DealItem dealItem in this.Items)
            {
                CartItem itemCartItem = new CartItem();
                Product product = new Product();
                SmartCoupon dealCoupon = coupons.Where(s => s.id == long.Parse(dealItem.CouponId)).FirstOrDefault();
                dealItem.pluList = new List<string>().ToArray();
                // Only the first four positions across all of Items get a list, read by reflection
                // from required_plu_list1 to required_plu_list4 (position 0 reads
                // required_plu_list1). SmartCoupon must expose these properties. A value "101,102"
                // becomes ["101", "102"].
                if (dealItemIndex < 4)
                {
                    if (dealCoupon != null)
                    {
                        if (dealCoupon.GetType().GetProperty(
                            string.Format("required_plu_list{0}", (dealItemIndex + 1))).GetValue(dealCoupon) != null)
                        {
                            dealItem.pluList = dealCoupon.GetType()
                            .GetProperty(string.Format("required_plu_list{0}", (dealItemIndex + 1)))
                            .GetValue(dealCoupon).ToString().Split(',');
                        }
                    }
                }

                // Plain item: the cart item comes from the base PLU, and the specialty option
                // equal to the base PLU is marked selected. SpecialtySelection is copied only when
                // such an option exists.
                if (dealItem.SPPlu == 0 && dealItem.BasePlu != 0)
                {
                    itemCartItem = new CartItem(dealItem.BasePlu, this.StoreId);
                    product = prodList.FirstOrDefault(p => p.plu == dealItem.BasePlu);
                    OrderBuilderViewModel model = new OrderBuilderViewModel(dealItem.Category, prodList.AsQueryable(), itemCartItem, true);
                    if (model.SpecialtySelection != null && model.SpecialtySelection.Any())
                    {
                        SelectListItem item = model.SpecialtySelection.Where(p => p.Value == dealItem.BasePlu.ToString()).FirstOrDefault();
                        if (item != null)
                        {
                            item.Selected = true;
                            dealItem.SpecialtySelection = model.SpecialtySelection;
                        }
                    }
                    itemCartItem = model.ToItem(this.StoreId);
                    itemCartItem.SetStore(this.StoreId);
                }

                // Specialty item: the cart item pairs the base and specialty PLUs, the option
                // equal to SPPlu is marked, and SpecialtySelection is copied even when none
                // matches. This block and the one above exclude each other on SPPlu; with BasePlu
                // 0 neither runs and the empty CartItem is kept.
                if (dealItem.SPPlu != 0 && dealItem.BasePlu != 0)
                {
                    itemCartItem = new CartItem(dealItem.BasePlu, dealItem.SPPlu);
                    itemCartItem.SetStore(this.StoreId);
                    product = prodList.FirstOrDefault(p => p.plu == dealItem.SPPlu);
                    OrderBuilderViewModel model = new OrderBuilderViewModel(this.Items[dealItemIndex].Category, prodList.AsQueryable(), itemCartItem, true);
                    if (model != null)
                    {
                        if (model.SpecialtySelection != null && model.SpecialtySelection.Any())
                        {

                            SelectListItem item = model.SpecialtySelection.Where(p => p.Value == dealItem.SPPlu.ToString()).FirstOrDefault();
                            if (item != null) { item.Selected = true; }
                            dealItem.SpecialtySelection = model.SpecialtySelection;
                        }
                    }

                    itemCartItem = model.ToItem(this.StoreId);
                    itemCartItem.SetStore(this.StoreId);
                }
                // && binds tighter than ||, so this runs for a non-specialty item with more than
                // one allowed PLU, for any category containing soup, and for a category equal to
                // salad, all compared case-insensitively.
                if (dealItem.SPPlu == 0 && dealItem.pluList.Count() > 1 || dealItem.Category.ToLower().Contains(ProductCategory.Soup.ToString().ToLower()) || dealItem.Category.ToLower() == ProductCategory.Salad.ToString().ToLower())
                {
                    // Built from the cart item produced above; the subcategory option that matches
                    // BasePlu is marked selected.
                    var model = new OrderBuilderViewModel(dealItem.Category, prodList.AsQueryable(), itemCartItem, true);
                    if (model != null)
                    {
                        if (model.SubCategorySelection.Where(p => p.Value == dealItem.BasePlu.ToString()).FirstOrDefault() != null)
                        {

                            model.SubCategorySelection.Where(p => p.Value == dealItem.BasePlu.ToString()).FirstOrDefault().Selected = true;
                        }

                        dealItem.SubCategorySelection = model.SubCategorySelection;

                        // For categories containing salad, sizes replace subcategories when any
                        // sizes exist.
                        if (dealItem.Category.ToLower().Contains(ProductCategory.Salad.ToString().ToLower()))
                        {
                            if (model.SizeSelection.Any())
                            {
                                dealItem.SubCategorySelection = model.SizeSelection;
                            }
                        }
                    }
                    // Narrows the options to those listed in pluList but keeps the full set when
                    // none match, so an empty pluList leaves every option. Options 101, 102 and
                    // 103 with pluList ["102", "103"] leave two.
                    if (dealItem.SubCategorySelection.Count() > 1)
                    {
                        List<SelectListItem> subCategory = new List<SelectListItem>();

                        foreach (SelectListItem subcatItem in dealItem.SubCategorySelection)
                        {

                            if (dealItem.pluList.Any(p => p == subcatItem.Value))
                            {
                                subCategory.Add(subcatItem);
                            }
                        }

                        if (subCategory.Count() > 0)
                        {
                            dealItem.SubCategorySelection = subCategory;
                        }
                    }

                }

                itemCartItem.Category = dealItem.Category;
                itemCartItem.DealItemId = dealItem.DealItemId;
                // An exact-case match on the beverage category, unlike the lowercased tests above.
                // Other categories use a builder image named after the trimmed category, e.g.
                // "Pizza" gives ImageStoreUrl + "builder_Pizza.png".
                if (itemCartItem.Category == ProductCategory.Beverage.ToString())
                {
                    this.Items[dealItemIndex].ImageUrl = "/Content/" + AppSettings.BrandName + "/img/NoThanks.png";
                }
                else
                {
                    this.Items[dealItemIndex].ImageUrl = AppSettings.ImageStoreUrl + "builder_" + itemCartItem.Category.Trim() + ".png";
                }
                this.OrderItems.Add(itemCartItem);
                dealItemIndex++;
            }
        }

        /// <summary>
        /// plu must have the "plu*type~bool" form built above: "202*P~False" gives BasePlu 202,
        /// IsParentItem true and AutoOrder false, and an empty type also counts as a parent. Adds
        /// qty copies, or nothing when the PLU is not in prodList. The category is the product's
        /// first one, and size "2L" is shown as "2 Liter".
        /// </summary>
        private void AddDealItem(string plu, int qty, IEnumerable<Product> prodList, string couponId = "")
        {
            int proPlu = int.Parse(plu.Split('*')[0]);
            string PType = plu.Split('*')[1].Split('~')[0];
            Product product = prodList.FirstOrDefault(p => p.plu == proPlu);
            if (product != null)
            {
                string size = product.Size == "2L" ? "2 Liter" : product.Size;
                string category = product.Categories.FirstOrDefault().ToString();
                for (int i = 0; i < qty; i++)
                {
                    int index = this.Items.Count + 1;
                    DealItem dealItem = new DealItem
                    {
                        Size = size,
                        Category = category,
                        SubCategory = product.SubCategory,
                        BasePlu = proPlu,
                        IsParentItem = PType == "P" || PType == "" ? true : false,
                        AutoOrder = bool.Parse(plu.Split('*')[1].Split('~')[1]),
                        DealItemId = index,
                        CouponId = couponId
                    };
                    this.Items.Add(dealItem);
                }
            }
        }

    }

}
