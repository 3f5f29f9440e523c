/*
 * Builds the data for an item-builder page from a category and a product list, optionally starting
 * from an existing cart item, and turns the edited page data back into a cart item. The
 * constructor narrows the products to the category, copies the cart item's state, and folds any
 * specialty's default toppings into that item's children. It then fills the selection lists and
 * calls BuildToppingList, BuildSideList and BuildBeverageList to mark each option as Whole, Left,
 * Right or None. After the form posts back, ToItem or CreateHalfHalf rebuilds a CartItem from
 * those lists, splitting it into left and right half children when halves are in use. ToItem also
 * subtracts the specialty defaults again. The constructor changes the cart item passed to it, and
 * BuildToppingList reads SPPlu, so SPPlu must be set before the topping lists are built.
 */
using BRASALIX.Models;
using BRASALIX.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;


namespace BriveVex.Models
{
    public class OrderBuilderViewModel
    {
        /// <summary>
        /// Taken from the cart item's Id when it has one and written back as the Id of the CartItem
        /// built by ToItem or CreateHalfHalf; it stays Guid.Empty when the cart item has no Id.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// PLU of the root item. ToItem uses it to create the root CartItem and to look up the
        /// product whose SPOffset is added to half specialty PLUs; the constructor also uses it to
        /// find the product whose HideToppings apply.
        /// </summary>
        public int Plu { get; set; }

        public int DealItemId { get; set; }

        /// <summary>
        /// Set by the constructor only when the cart item has a SpecialtyItem. A positive value
        /// limits the sub-category options to SP products, and a null value lets BuildToppingList
        /// and the deal-builder step apply the product's DefaultPlus entries.
        /// </summary>
        public int? SPPlu { get; set; }

        /// <summary>
        /// Set by the constructor only on the half path. In the half branches of ToItem and
        /// CreateHalfHalf, a positive value adds a specialty child to the left half. CreateHalfHalf
        /// also checks it for -1, which copies the toppings into the left half.
        /// </summary>
        public int? LSPPlu { get; set; }

        /// <summary>
        /// Mirror of LSPPlu for the right half, with the same positive and -1 meanings.
        /// </summary>
        public int? RSPPlu { get; set; }

        /// <summary>
        /// Starts as the category product's image, and the specialty's image replaces it when the
        /// cart item has a specialty; only the constructor can set it.
        /// </summary>
        public string ImageUrl { get; private set; }

        /// <summary>
        /// Image of the specialty chosen on the left half; it is set only when the left half has a
        /// child with SPPlu above 0.
        /// </summary>
        public string LeftImageUrl { get; private set; }

        public string RightImageUrl { get; private set; }

        /// <summary>
        /// Like every list built by BuildToppingList, this stays null when the category has no
        /// products of the matching kind; when there are no Meat products it is filled from the
        /// Meatnveggi category instead.
        /// </summary>
        public List<Topping> MeatToppings { get; set; }

        public List<Topping> VeggieToppings { get; set; }

        /// <summary>
        /// Filled from products in the hotdipping category.
        /// </summary>
        public List<Topping> CrustToppers { get; set; }

        /// <summary>
        /// When it is not empty and the Regular resource string exists, index 0 holds a Regular
        /// Sauce entry with Plu 0; ToItem skips entries with Plu 0, so that entry never reaches the
        /// cart.
        /// </summary>
        public List<Topping> Sauces { get; set; }

        /// <summary>
        /// Holds a Regular Cheese entry with Plu 0 at index 0 under the same conditions as Sauces,
        /// and ToItem skips it the same way.
        /// </summary>
        public List<Topping> Cheeses { get; set; }

        public List<Topping> SauceToppings { get; set; }

        public List<Topping> CheeseToppings { get; set; }

        /// <summary>
        /// Null when the model was built without a cart item. Unlike the topping lists, each entry
        /// carries a Qty, which ToItem copies directly to the side's CartItem.
        /// </summary>
        public List<Topping> Sides { get; set; }

        /// <summary>
        /// Filled from products in the CheeseRegular category.
        /// </summary>
        public List<Topping> Utensils { get; set; }

        /// <summary>
        /// Filled only when Category equals "beverage", ignoring case; otherwise it stays null.
        /// </summary>
        public List<Beverage> Beverages { get; set; }

        /// <summary>
        /// Holds one entry per distinct beverage name, with the Plu of the first beverage that has
        /// that name as the value.
        /// </summary>
        public List<SelectListItem> BeveragesSelection { get; set; }
        /// <summary>
        /// For the "Pizza" category, the first entry has Value "0" and holds the build-your-own
        /// text; the rest hold one entry per distinct specialty name.
        /// </summary>
        public List<SelectListItem> SpecialtySelection { get; set; }

        /// <summary>
        /// Each Value is the PLU of the first product found with a given sub-category, and the Text
        /// is that sub-category, so two products with the same sub-category produce only one entry.
        /// </summary>
        public List<SelectListItem> SubCategorySelection { get; set; }

        /// <summary>
        /// Each Value is the PLU of the first product with a given size, taken in online_sort
        /// order, and the Text is the size. For most categories, Size is mapped to one of these
        /// values.
        /// </summary>
        public List<SelectListItem> SizeSelection { get; set; }

        /// <summary>
        /// Each Value is a bake-style product PLU. Value "0" is the Regular option, which maps to
        /// BakeStyle 0, and ToItem adds no child for it.
        /// </summary>
        public List<SelectListItem> BakeStyleSelection { get; set; }

        public List<SelectListItem> CutStyleSelection { get; set; }

        public int Qty { get; set; }

        public string Category { get; set; }

        /// <summary>
        /// Copied from the category product found for the cart item's PLU, and left at 0 when no
        /// such product exists.
        /// </summary>
        public int SidesLimit { get; set; }

        /// <summary>
        /// Holds different things at different stages. First it is the product's size text, or the
        /// PLU as a string for Wing or Salad categories outside the deal builder. For categories
        /// other than Wing and Salad it then becomes the matching SizeSelection Value, or null when
        /// no size text matches.
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// When set, it limits the sizes to this sub-category and makes the sides, sauces and
        /// cheeses come first from products tagged with both this sub-category and the section's
        /// category.
        /// </summary>
        public string SubCategory { get; set; }

        /// <summary>
        /// PLU of the chosen bake-style product. Zero means none, and both ToItem and
        /// CreateHalfHalf then add no bake child.
        /// </summary>
        public int BakeStyle { get; set; }

        /// <summary>
        /// PLU of the chosen cut product. Zero, which is the NoCut option, means ToItem and
        /// CreateHalfHalf add no cut child.
        /// </summary>
        public int CutStyle { get; set; }

        public bool IsChildItem { get; set; }

        public bool AutoOrder { get; set; }

        /// <summary>
        /// Calorie count of the item's product, with the specialty product's count added when the
        /// cart item has a specialty.
        /// </summary>
        public int Calorie { get; set; }

        /// <summary>
        /// In deal-builder mode, the Wing and Salad size override is skipped, sub-categories are
        /// limited to the current size, sides get no automatic first choice, and the product's
        /// DefaultPlus entries are added to the cart item.
        /// </summary>
        public bool IsDealBuilder { get; set; }

        public bool IsShowQty { get; set; }

        /// <summary>
        /// Copied from the cart item's product; it stays null without a cart item or product.
        /// </summary>
        public List<string> NoShowTabItems { get; set; }

        /// <summary>
        /// Stays null unless the cart item's product has a non-empty SectionLimit tag.
        /// </summary>
        public List<SectionLimit> SectionLimits { get; set; }

        /// <summary>
        /// Built only when a cart item is given, from its StoreId and the category.
        /// </summary>
        public BuilderSectionViewModel BuilderSections { get; set; }

        /// <summary>
        /// MVC model binding needs a parameterless constructor. All lists and nullable PLUs start
        /// as null here, and ToItem checks each list for null before reading it.
        /// </summary>
        public OrderBuilderViewModel()
        {

        }

        /// <summary>
        /// Parses a tag of entries separated by semicolons, each written "category,min-max" with an
        /// optional ",drop". For example, "Meat,1-3,drop;Veggie,0-5" gives Meat with min 1, max 3
        /// and a dropdown, and Veggie with min 0, max 5 and no dropdown. A null or empty tag gives
        /// an empty list.
        /// </summary>
        private List<SectionLimit> GetSectionLimits(string SectionLimitTag)
        {
            List<SectionLimit> LimitArry = new List<SectionLimit>();
            if (!string.IsNullOrEmpty(SectionLimitTag))
            {
                // Every entry, including one after a final semicolon, must have a comma followed
                // by a min-max pair. Otherwise indexing LimSections[1] or the dash split fails.
                string[] Limitdetails = SectionLimitTag.Split(';');
                foreach (string limit in Limitdetails)
                {
                    string[] LimSections = limit.Split(',');
                    SectionLimit secLim = new SectionLimit();
                    secLim.Category = LimSections[0];
                    // The range is split on '-', so "2-4" gives a minimum of 2 and a maximum of 4.
                    // This is why the bounds can't carry a minus sign.
                    secLim.MinLimit = int.Parse(LimSections[1].Split('-')[0]);
                    secLim.MaxLimit = int.Parse(LimSections[1].Split('-')[1]);
                    secLim.ShowDropDown = false;
                    // The third part turns on the dropdown only when it reads "drop" in any letter
                    // case; any other text, or no third part, leaves it off.
                    if (LimSections.Length > 2 && LimSections[2].ToLower() == "drop")
                    {
                        secLim.ShowDropDown = true;
                    }
                    LimitArry.Add(secLim);
                }
            }
            return LimitArry;
        }


        /// <summary>
        /// Without a cart item, only the selection and option lists are filled. With one, its PLU,
        /// quantity, specialty and half selections are copied first, so that the option lists can
        /// be marked from the item's children.
        /// </summary>
        public OrderBuilderViewModel(string category, IEnumerable<Product> productList, CartItem item = null, bool isDealBuilder = false)
        {
            IsDealBuilder = isDealBuilder;
            this.Category = category;
            // Most later lookups use this category subset. The sub-category sides, sauces and
            // cheeses, the beverages and the specialty calorie lookup search the full productList
            // instead.
            var prodList = productList.Where(p => p.Categories.Contains(category)).ToList();
            if (item != null)
            {
                //master item product is always null when the child item is clicked.
                if (item.Product == null)
                {
                    // The product is looked up in the full list rather than the category subset
                    // and stored on the caller's item. NoShowTabItems and SectionLimits later read
                    // it from there.
                    item.Product = productList.Where(prod => prod.plu == item.Plu).FirstOrDefault();
                }

                if (item.Id != null)
                {
                    this.ItemId = item.Id.Value;
                }
                this.Plu = item.Plu;
                this.Qty = item.Qty;
                // Because the search uses the category subset, a cart item whose PLU lies outside
                // the category leaves Size, SubCategory, SidesLimit and ImageUrl unset.
                var product = prodList.FirstOrDefault(i => i.plu == item.Plu);
                if (product != null)
                {
                    this.Size = product.Size;
                    if (!IsDealBuilder)
                    {
                        // For these categories Size carries the PLU as text, and the size-mapping
                        // step near the end skips them so that value is kept.
                        if (category.Contains("Wing") || category == "Salad")
                        {
                            this.Size = this.Plu.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(product.SubCategory))
                    {
                        this.SubCategory = product.SubCategory;
                    }
                    this.SidesLimit = product.SidesLimit;
                    this.ImageUrl = product.ImageUrl;
                    // Marks the item as a specialty when any child is an SP-type product. If
                    // several children qualify, SPPlu ends up as the last one's PLU, but
                    // SpecialtyItem is built only from the first one, because it is created only
                    // while still null.
                    item.Items.ForEach(i =>
                    {
                        var p = productList.Where(spplu => spplu.plu == i.Plu && spplu.prodType == "SP").FirstOrDefault();
                        if (p != null)
                        {
                            item.SPPlu = i.Plu;
                            if (item.SpecialtyItem == null)
                            {
                                item.SpecialtyItem = new CartItem(i.Plu);
                            }
                        }
                    });
                }
                // Runs whether or not the category product was found, so a missing product is
                // passed through to the calorie lookup.
                Calorie = ProductCalorieModel.GetCalorieCount(product, item.StoreId, null, true);

                // Folds the specialty's default toppings into the item's children, so the builder
                // shows the whole topping set. ToItem later subtracts these defaults again.
                if (item.SpecialtyItem != null)
                {
                    SPPlu = item.SPPlu;
                    ImageUrl = item.SpecialtyItem.ImageUrl;

                    foreach (var i in item.SpecialtyItem.Items)
                    {
                        {
                            // Gets the removal-marker offset for this topping. It is the first
                            // four characters of prodModPLU as a number, 61 when prodModPLU is
                            // empty, and 0 when the topping's PLU is not in the category subset.
                            // For example, topping 100 with prodModPLU starting "2000" has marker
                            // PLU 2100.
                            var prodModPlu = prodList.Where(k => k.plu == i.Plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                            // A child at the marker PLU means the topping was removed. A child
                            // flagged IsRemoved is preferred; otherwise any child with that PLU is
                            // used.
                            var c = item.Items.Find(it => it.IsRemoved && it.Plu == i.Plu + prodModPlu);
                            if (c == null)
                            {
                                c = item.Items.Find(it => it.Plu == (i.Plu + prodModPlu));
                            }
                            if (c != null)
                            {
                                // Removing the marker and not adding the default makes the removed
                                // topping show as unselected. With marker 2100 present, child 2100
                                // is dropped and topping 100 stays off.
                                item.Items.Remove(c);
                            }
                            else
                            {
                                // SingleOrDefault needs at most one child with this PLU. An
                                // existing child adds the default quantity, so a child 100 with
                                // Qty 1 plus a default with Qty 1 becomes Qty 2, and
                                // BuildToppingList shows that as Double.
                                var m = item.Items.SingleOrDefault(pp => pp.Plu == i.Plu);
                                if (m != null)
                                {
                                    m.Qty += i.Qty;
                                }
                                else
                                {
                                    // Adds the specialty's own child object to the item's
                                    // children.
                                    item.Items.Add(i);
                                }
                            }
                        }
                    }
                    // The specialty product is looked up in the full product list, so a specialty
                    // outside the category still adds its calories.
                    Calorie = Calorie + ProductCalorieModel.GetCalorieCount(productList.Where(s => s.plu == item.SpecialtyItem.Plu).FirstOrDefault(), item.StoreId, null, true);
                }
                else
                {
                    // Without a specialty, children with PLU 817 and 818 are read as the left and
                    // right combo, and each one's specialty defaults are folded in the same way as
                    // above.
                    var leftCombo = item.Items.Find(i => i.Plu == 817);
                    var rightCombo = item.Items.Find(i => i.Plu == 818);
                    if (leftCombo != null)
                    {
                        // At most one child per half may have an SPPlu above 0, because
                        // SingleOrDefault needs that.
                        var leftSelection = leftCombo.Items.SingleOrDefault(i => i.SPPlu > 0);
                        if (leftSelection != null)
                        {
                            LSPPlu = leftSelection.SPPlu;
                            LeftImageUrl = leftSelection.ImageUrl;
                            // SetStore needs item.StoreId. SpecialtyItem is checked again
                            // afterwards, and the merge runs only if it is set by then.
                            if (leftSelection.SpecialtyItem == null)
                            {
                                leftSelection.SetStore(item.StoreId.Value);
                            }
                            if (leftSelection.SpecialtyItem != null)
                                foreach (var i in leftSelection.SpecialtyItem.Items)
                                {
                                    {
                                        // Same marker-offset rule as the whole-item merge, applied
                                        // to the left combo's children.
                                        var prodModPlu = prodList.Where(k => k.plu == i.Plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                                        var c = leftCombo.Items.Find(it => it.IsRemoved && it.Plu == i.Plu + prodModPlu);
                                        if (c == null)
                                        {
                                            c = leftCombo.Items.Find(it => it.Plu == (i.Plu + prodModPlu));
                                        }

                                        if (c != null)
                                        {
                                            leftCombo.Items.Remove(c);
                                        }
                                        else
                                        {
                                            var m = leftCombo.Items.SingleOrDefault(pp => pp.Plu == i.Plu);
                                            if (m != null)
                                            {
                                                m.Qty += i.Qty;
                                            }
                                            else
                                            {
                                                leftCombo.Items.Add(i);
                                            }
                                        }
                                    }
                                }
                        }
                        // This block runs only when a left combo child exists, and it needs a
                        // right combo child to be present as well.
                        var rightSelection = rightCombo.Items.SingleOrDefault(i => i.SPPlu > 0);
                        if (rightSelection != null)
                        {
                            RSPPlu = rightSelection.SPPlu;
                            RightImageUrl = rightSelection.ImageUrl;
                            if (rightSelection.SpecialtyItem == null)
                            {
                                rightSelection.SetStore(item.StoreId.Value);
                            }
                            if (rightSelection.SpecialtyItem != null)
                                foreach (var i in rightSelection.SpecialtyItem.Items)
                                {
                                    {
                                        var prodModPlu = prodList.Where(k => k.plu == i.Plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();

                                        // Unlike the left half, a plain PLU match here overrides
                                        // the IsRemoved match. With two children at the marker
                                        // PLU, the first one in list order is removed.
                                        var c = rightCombo.Items.Find(it => it.IsRemoved && it.Plu == i.Plu + prodModPlu);
                                        var getCombo = rightCombo.Items.Find(it => it.Plu == (i.Plu + prodModPlu));
                                        if (getCombo != null)
                                            c = getCombo;
                                        if (c != null)
                                        {
                                            rightCombo.Items.Remove(c);
                                        }
                                        else
                                        {
                                            var m = rightCombo.Items.SingleOrDefault(pp => pp.Plu == i.Plu);
                                            if (m != null)
                                            {
                                                m.Qty += i.Qty;
                                            }
                                            else
                                            {
                                                rightCombo.Items.Add(i);
                                            }
                                        }
                                    }
                                }
                        }
                    }
                }

            }
            this.SubCategorySelection = new List<SelectListItem>();
            // Sub-category sources are products whose prodType starts with "P" but is not P1 or
            // P2, or products in the CustomPizza category, and each must have a sub-category.
            var available = prodList.Where(p => ((p.prodType != null && p.prodType.StartsWith("P") && p.prodType != "P1" && p.prodType != "P2")
                                    || p.Categories.Contains(ProductCategory.CustomPizza.ToString()))
                                    && !string.IsNullOrEmpty(p.SubCategory));
            // With any specialty selected, the sources change to this category's SP products with
            // a P-type prodType, ordered by PLU. The query does not require a sub-category here.
            if (SPPlu > 0 || LSPPlu > 0 || RSPPlu > 0)
            {
                available = prodList.Where(p => p.Categories.Contains(category)
                                            && p.Categories.Contains("SP") && p.prodType != null && p.prodType.StartsWith("P")).OrderBy(p => p.plu);
            }

            // When nothing qualifies, any product in the category that has a sub-category is used.
            if (!available.Any())
                available = prodList.Where(p => !string.IsNullOrEmpty(p.SubCategory));
            foreach (var p in available)
            {
                // The deal builder compares against Size while it still holds the product's size
                // text, because Size is mapped to a PLU value only further down.
                if (IsDealBuilder)
                {
                    if (!SubCategorySelection.Any(s => s.Text == p.SubCategory) && p.Size == Size)
                    {
                        this.SubCategorySelection.Add(
                                    new SelectListItem
                                    {
                                        Value = p.plu.ToString(),
                                        Text = p.SubCategory
                                    });
                    }
                }
                else
                {
                    if (!SubCategorySelection.Any(s => s.Text == p.SubCategory))
                    {
                        this.SubCategorySelection.Add(
                                    new SelectListItem
                                    {
                                        Value = p.plu.ToString(),
                                        Text = p.SubCategory
                                    });
                    }
                }

            }

            this.SizeSelection = new List<SelectListItem>();
            // The same source as the sub-category list, narrowed to products with a size and, when
            // SubCategory is set, to that sub-category.
            available = available.Where(p => !string.IsNullOrEmpty(p.Size));
            if (this.SubCategory != null)
            {
                available = available.Where(p => p.SubCategory == this.SubCategory);
            }


            foreach (var p in available.OrderBy(p => p.online_sort))
            {
                if (!this.SizeSelection.Any(s => s.Text == p.Size))
                {
                    this.SizeSelection.Add(
                                new SelectListItem
                                {
                                    Value = p.plu.ToString(),
                                    Text = p.Size
                                });
                }

            }
            if (!category.Contains("Wing") && category != "Salad")
            {
                // Maps the size text to its option value. For example, Size "Large" with an option
                // whose Value is "1234" and Text is "Large" becomes "1234", and Size becomes null
                // when no option has that text.
                this.Size = this.SizeSelection.Where(k => k.Text == Size).Select(s => s.Value).FirstOrDefault();
            }

            this.SpecialtySelection = new List<SelectListItem>();
            if (category == "Pizza")
            {
                // Value "0" marks build-your-own; it is added only for the exact category "Pizza".
                this.SpecialtySelection.Add(new SelectListItem { Value = "0", Text = Web.Utility.ResourceManager.Instance["Resource"]["BuildYourOwn"] });
            }
            // Specialties are products whose prodType starts with "S", except SC, SB and ST, and
            // whose nobuilder flag is false. Products sharing a name keep only the first one's
            // PLU.
            var localSpecialty = prodList.Where(p => p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC"
                                                    && p.prodType != "SB" && p.prodType != "ST" && p.nobuilder == false);
            foreach (var p in localSpecialty)
            {
                if (!this.SpecialtySelection.Any(s => s.Text == p.name))
                {
                    this.SpecialtySelection.Add(
                                new SelectListItem { Value = p.plu.ToString(), Text = p.name });
                }
            }

            this.BakeStyleSelection = new List<SelectListItem>();
            available = prodList.Where(p => p.Categories.Contains(ProductCategory.BakeStyle.ToString()));
            foreach (var p in available)
            {
                this.BakeStyleSelection.Add(
                            new SelectListItem
                            {
                                Value = p.plu.ToString(),
                                Text = p.name
                            });
                // Every bake-style product is offered, with no duplicate check. BakeStyle takes
                // the PLU of the last one found among the item's TotalItems.
                if (item != null && item.TotalItems.Find(i => i.Plu == p.plu) != null)
                {
                    this.BakeStyle = p.plu;
                }
            }

            // The Regular option, with Value 0, is added only when there are at least two bake
            // styles and the Regular resource text is not empty; with one style, that style is the
            // only choice.
            if (!string.IsNullOrEmpty(Web.Utility.ResourceManager.Instance["Resource"]["Regular"])
                && this.BakeStyleSelection.Count() > 1)
            {
                this.BakeStyleSelection.Insert(0, new SelectListItem { Value = "0", Text = Web.Utility.ResourceManager.Instance["Resource"]["Regular"] });
            }

            this.CutStyleSelection = new List<SelectListItem>();
            available = prodList.Where(p => p.Categories.Contains(ProductCategory.Cut.ToString()));
            foreach (var p in available)
            {
                this.CutStyleSelection.Add(
                            new SelectListItem
                            {
                                Value = p.plu.ToString(),
                                Text = p.name
                            });
                // Same rule as bake style: the last cut product found among the item's TotalItems
                // becomes CutStyle.
                if (item != null && item.TotalItems.Find(i => i.Plu == p.plu) != null)
                {
                    this.CutStyle = p.plu;
                }
            }
            // Unlike bake style, NoCut is added whenever there is at least one cut style, with no
            // check on the resource text.
            if (this.CutStyleSelection.Count >= 1)
            {
                this.CutStyleSelection.Insert(0, new SelectListItem { Value = "0", Text = Web.Utility.ResourceManager.Instance["Resource"]["NoCut"] });
            }
            available = prodList.Where(p => p.Categories.Contains(ProductCategory.Meat.ToString())).OrderBy(p => p.online_sort);
            MeatToppings = BuildToppingList(available, item, productList);

            available = prodList.Where(p => p.Categories.Contains(ProductCategory.Veggie.ToString())).OrderBy(p => p.online_sort);
            VeggieToppings = BuildToppingList(available, item, productList);

            // BuildToppingList returns null only when its source is empty, so Meatnveggi is used
            // only when the category has no Meat products at all.
            if (MeatToppings == null)
            {
                available = prodList.Where(p => p.Categories.Contains(ProductCategory.Meatnveggi.ToString())).OrderBy(p => p.online_sort);
                MeatToppings = BuildToppingList(available, item, productList);
            }

            available = prodList.Where(p => p.Categories.Contains(ProductCategory.hotdipping.ToString())).OrderBy(p => p.online_sort);
            CrustToppers = BuildToppingList(available, item, productList);

            if (this.SubCategory != null)
            {
                // Looks in the full product list for sides tagged with both the sub-category and
                // Side.
                available = productList.Where(p => p.Categories.Contains(this.SubCategory) && p.Categories.Contains(ProductCategory.Side.ToString())).OrderBy(p => p.online_sort);
            }
            // When there is no sub-category, or it has no sides, the category-wide sides are used.
            if ((this.SubCategory == null || !available.Any()) && !string.IsNullOrEmpty(this.Category))
            {
                // Category-wide sides come only from the category subset.
                available = prodList.Where(p => p.Categories.Contains(this.Category) && p.Categories.Contains(ProductCategory.Side.ToString())).OrderBy(p => p.online_sort);
            }


            // Sides are built only for a cart item, and BuildSideList returns null without one.
            this.Sides = BuildSideList(available, item);

            // Same two-step source choice as sides: sub-category sauces from the full list first,
            // then the category's own sauces.
            if (this.SubCategory != null)
                available = productList.Where(p => p.Categories.Contains(this.SubCategory) && p.Categories.Contains(ProductCategory.Sauce.ToString())).OrderBy(p => p.online_sort);
            if (this.SubCategory == null || (!available.Any()))
                available = prodList.Where(p => p.Categories.Contains(ProductCategory.Sauce.ToString())).OrderBy(p => p.online_sort);
            this.Sauces = BuildToppingList(available, item, productList);

            // Adds a Regular Sauce placeholder with Plu 0. It starts as Whole only when no sauce
            // is Whole, so a sauce chosen only for the left half still leaves Regular as Whole.
            if (this.Sauces != null && this.Sauces.Count > 0)
            {
                var regularsauce = new Topping
                {
                    Name = "Regular Sauce",
                    Plu = 0,
                    ImageUrl = "/Content/" + AppSettings.BrandName + "/img/productimage/regularsauce.jpg"
                };

                if (this.Sauces.Where(t => t.Inst == ToppingInstruction.Whole).Count() == 0)
                    regularsauce.Inst = ToppingInstruction.Whole;
                else
                    regularsauce.Inst = ToppingInstruction.None;

                // The placeholder is inserted at index 0 only when the Regular resource text is
                // not empty.
                if (!string.IsNullOrEmpty(Web.Utility.ResourceManager.Instance["Resource"]["Regular"]))
                {
                    this.Sauces.Insert(0, regularsauce);
                }
            }

            available = prodList.Where(p => p.Categories.Contains(ProductCategory.SauceInTopping.ToString())).OrderBy(p => p.online_sort);
            this.SauceToppings = BuildToppingList(available, item, productList);


            available = prodList.Where(p => p.Categories.Contains(ProductCategory.CheeseInTopping.ToString())).OrderBy(p => p.online_sort);
            this.CheeseToppings = BuildToppingList(available, item, productList);

            available = prodList.Where(p => p.Categories.Contains(ProductCategory.CheeseRegular.ToString())).OrderBy(p => p.online_sort);
            this.Utensils = BuildToppingList(available, item, productList);

            // Cheeses use the same source rule as sauces: sub-category cheeses first, then the
            // category's cheeses.
            if (this.SubCategory != null)
                available = productList.Where(p => p.Categories.Contains(this.SubCategory) && p.Categories.Contains(ProductCategory.Cheese.ToString())).OrderBy(p => p.online_sort);
            if (this.SubCategory == null || !available.Any())
                available = prodList.Where(p => p.Categories.Contains(ProductCategory.Cheese.ToString())).OrderBy(p => p.online_sort);
            this.Cheeses = BuildToppingList(available, item, productList);
            // Same placeholder rule as sauces. Regular Cheese is Whole only when no cheese is on
            // the whole item.
            if (this.Cheeses != null && this.Cheeses.Count > 0)
            {
                var regularcheese = new Topping
                {
                    Name = "Regular Cheese",
                    Plu = 0,
                    ImageUrl = "/Content/" + AppSettings.BrandName + "/img/productimage/regularcheese.jpg"
                };

                if (this.Cheeses.Where(t => t.Inst == ToppingInstruction.Whole).Count() == 0)
                    regularcheese.Inst = ToppingInstruction.Whole;
                else
                    regularcheese.Inst = ToppingInstruction.None;

                if (!string.IsNullOrEmpty(Web.Utility.ResourceManager.Instance["Resource"]["Regular"]))
                {
                    this.Cheeses.Insert(0, regularcheese);
                }
            }


            // BuildBeverageList reads the cart item's product, so this branch needs a cart item.
            // The loop below needs at least one Fountain product, because an empty source gives a
            // null list.
            if (this.Category.ToLower() == "beverage")
            {
                available = productList.Where(p => p.Categories.Contains(ProductCategory.Fountain.ToString())).OrderBy(p => p.online_sort);
                this.Beverages = BuildBeverageList(available, item);

                this.BeveragesSelection = new List<SelectListItem>();
                foreach (var b in this.Beverages)
                {
                    if (!this.BeveragesSelection.Any(s => s.Text == b.Name))
                    {
                        this.BeveragesSelection.Add(
                                    new SelectListItem
                                    {
                                        Value = b.Plu.ToString(),
                                        Text = b.Name
                                    });
                    }

                }
            }

            // Moves the option for the current sub-category to the end and marks it selected; for
            // example, [A, B, C] with SubCategory A becomes [B, C, A]. First() needs the
            // sub-category to be among the options.
            if (this.Category.Contains("Wing") && this.SubCategory != null)
            {
                SelectListItem preselecteditem = SubCategorySelection.Where(x => x.Text == this.SubCategory).First();
                int index = SubCategorySelection.IndexOf(preselecteditem);
                preselecteditem.Selected = true;
                SubCategorySelection.RemoveAt(index);
                SubCategorySelection.Add(preselecteditem);
            }

            //remove the ToppingGroups
            Product hideToppingItems = productList.Where(s => s.plu == Plu).FirstOrDefault();
            // When the item's product has an empty, but not null, HideToppings list, the specialty
            // product's list is used instead. A null list on the item's product stops the lookup,
            // so nothing is hidden.
            if (hideToppingItems != null && hideToppingItems.HideToppings != null && hideToppingItems.HideToppings.Count() <= 0)
            {
                hideToppingItems = productList.Where(s => s.plu == SPPlu).FirstOrDefault();
            }
            if (hideToppingItems != null && hideToppingItems.HideToppings != null)
            {
                // For each hidden group, only toppings already in use are kept, and for Sauces and
                // Cheeses the Plu 0 Regular placeholder is dropped too. Group names must match
                // exactly, and lists that are null stay null.
                foreach (var group in hideToppingItems.HideToppings)
                {
                    if (group == "Veggie")
                    { 
                        VeggieToppings = VeggieToppings?.Where(s => s.Inst != ToppingInstruction.None).ToList(); 
                    }
                    if (group == "Meat")
                    {
                        MeatToppings = MeatToppings?.Where(s => s.Inst != ToppingInstruction.None).ToList();
                    }
                    if (group == "Sauces")
                    {
                        Sauces = Sauces?.Where(s => s.Inst != ToppingInstruction.None).ToList();
                        Sauces = Sauces?.Where(s => s.Plu>0).ToList();
                    }
                    if (group == "SauceTopping")
                    {
                        SauceToppings = SauceToppings?.Where(s => s.Inst != ToppingInstruction.None).ToList();
                    }
                    if (group == "Cheese")
                    {
                        Cheeses = Cheeses?.Where(s => s.Inst != ToppingInstruction.None).ToList();
                        Cheeses = Cheeses?.Where(s =>s.Plu>0).ToList();
                    }
                    if (group == "CheeseTopping")
                    {
                        CheeseToppings = CheeseToppings?.Where(s => s.Inst != ToppingInstruction.None).ToList();
                    }
                }
            }

            if (item != null)
            {
                // Needs item.StoreId to have a value.
                this.BuilderSections = new BuilderSectionViewModel(item.StoreId.Value, this.Category);
                if (item.Product != null)
                {
                    this.NoShowTabItems = item.Product.NoShowTabItems;
                    if (!string.IsNullOrEmpty(item.Product.SectionLimit))
                    {
                        this.SectionLimits = GetSectionLimits(item.Product.SectionLimit);
                    }
                }
            }

            // Runs after every option list is built, so the defaults appended here change only the
            // caller's cart item and not this model's lists. Building the model again from the
            // same item appends them again.
            if (IsDealBuilder)
            {
                if (this.SPPlu == null && item != null)
                {
                    var Prod = prodList.FirstOrDefault(i => i.plu == item.Plu);
                    if (Prod != null && Prod.DefaultPlus != null)
                    {
                        Prod.DefaultPlus.ToList().ForEach(d =>
                        {
                            // Each DefaultPlus entry must be an integer string, because int.Parse
                            // reads it.
                            item.Items.Add(new CartItem(int.Parse(d)));
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Returns null for an empty source. The item parameter must be non-null despite its
        /// default, because its product and that product's Size are read, and each source product
        /// needs a Size for the ToLower comparisons.
        /// </summary>
        private List<Beverage> BuildBeverageList(IEnumerable<Product> source, CartItem item = null)
        {
            if (source.Count() == 0)
                return null;

            if (item.Product == null)
            {
                item.Product = source.Where(s => s.plu == item.Plu).FirstOrDefault();
            }

            var list = new List<Beverage>();
            // The 20oz products supply images for 2L products that share a sub-category.
            var sml = source.Where(l => l.Size.ToLower() == "20oz".ToLower());
            if (item.Product.Size.ToLower() == "2L".ToLower())
            {
                source = source.Where(l => l.Size.ToLower() == "2L".ToLower());
                // Pairs each 20oz product with each 2L product that has the same sub-category,
                // keeping the 2L product's PLU and name and the 20oz image. For example, a 20oz
                // and a 2L product both in sub-category "Cola" give one entry with the 2L PLU and
                // the 20oz picture.
                list = sml.Join(source, c => c.SubCategory, m => m.SubCategory,
                                (c, m) => new Beverage
                                {
                                    Plu = m.plu,
                                    Name = m.name,
                                    ImageUrl = c.ImageUrl
                                }).ToList();
                // Adds 2L products the join did not produce, such as those with no 20oz partner,
                // using their own images.
                list.AddRange(source.Where(l => l.Size.ToLower() == item.Product.Size.ToLower()
                                            && !list.Any(k => k.Plu.Equals(l.plu)))
                                           .Select(x => new Beverage { Plu = x.plu, ImageUrl = x.ImageUrl, Name = x.name }).ToList());
                return list;
            }
            // For any size other than 2L, the list holds only beverages whose size matches the
            // item's, with their own images.
            return source.Where(l => l.Size.ToLower() == item.Product.Size.ToLower()).Select(x => new Beverage
            {
                Plu = x.plu,
                ImageUrl = x.ImageUrl,
                Name = x.name
            }).ToList();
        }

        /// <summary>
        /// Returns null for an empty source, and the constructor relies on that null for the
        /// Meatnveggi fallback. Each product becomes a Topping. Toppings restricted to other
        /// specialties are skipped, calories are filled for a cart item, and Inst and Double are
        /// set from the item's halves or children. Defaults are then applied.
        /// </summary>
        private List<Topping> BuildToppingList(IEnumerable<Product> source, CartItem item = null, IEnumerable<Product> prodList = null)
        {
            CartItem LeftCombo = null;
            CartItem RightCombo = null;
            if (source.Count() == 0)
                return null;
            var toppings = new List<Topping>();
            if (item != null && item.Items != null)
            {
                // An item counts as a half-and-half item when it has a child with PLU 817; the
                // marking below then also needs the child with PLU 818.
                LeftCombo = item.Items.Find(i => i.Plu == 817);
                RightCombo = item.Items.Find(i => i.Plu == 818);
            }

            source.ToList().ForEach(t =>
            {
                // A topping with OnlyForList is kept when the item's specialty name is in that
                // list. Without a specialty, and with exactly two children, it is kept when the
                // first specialty under either child is named there. Every other case skips it,
                // while a null item keeps every topping.
                if (item != null && t.OnlyForList != null)
                {
                    if (item.SpecialtyItem == null || !t.OnlyForList.Contains(item.SpecialtyItem.Name))
                    {
                        if (item.SpecialtyItem == null && item.Items.Count() == 2)
                        {
                            // Reads the children by index rather than by PLU, so children 0 and 1
                            // are taken as the halves. If the first half has a listed specialty,
                            // the topping is kept.
                            if (!item.Items[0].Items.Any() || item.Items[0].Items[0].SpecialtyItem == null
                                || !t.OnlyForList.Contains(item.Items[0].Items[0].SpecialtyItem.Name))
                            {
                                // If the first half has no listed specialty, the second half must
                                // have a specialty named in the list, or the topping is skipped.
                                if (item.Items[1].Items.Any() && item.Items[1].Items[0].SpecialtyItem != null)
                                {
                                    if (!t.OnlyForList.Contains(item.Items[1].Items[0].SpecialtyItem.Name))
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    return;
                                }
                            }
                        }
                        else
                        {
                            return;
                        }

                    }
                }
                var topp = new Topping()
                {
                    Plu = t.plu,
                    Name = t.name,
                    ImageUrl = t.ImageUrl
                };


                if (item != null)
                {
                    // With a specialty, calories come from the specialty product. When its Size
                    // differs from the item product's size, that Size is set to the item product's
                    // SubCategory before the lookup, so this path needs item.Product.
                    if (item.SpecialtyItem != null && item.SpecialtyItem.Plu > 0)
                    {
                        var ProdData = prodList.Where(p => p.plu == item.SpecialtyItem.Plu).FirstOrDefault();
                        if (ProdData != null)
                        {
                            if (ProdData.Size != item.Product.Size)
                            {
                                ProdData.Size = item.Product.SubCategory;
                            }
                            topp.Calorie = ProductCalorieModel.GetCalorieCount(t.plu, item.StoreId, ProdData, true);
                        }
                    }
                    else
                    {
                        // Without a specialty, calories come from the item's own product, and the
                        // last argument to the calorie lookup is false instead of true.
                        Product product = prodList.Where(p => p.plu == item.Plu).FirstOrDefault();
                        topp.Calorie = ProductCalorieModel.GetCalorieCount(t.plu, item.StoreId, product, false);
                    }
                    if (topp.Calorie > 0)
                    {
                        // A calorie count of 120 gives "(120", then the Calorie resource text,
                        // then ")". A count of zero or less leaves CalorieText unset.
                        topp.CalorieText = "(" + topp.Calorie + Web.Utility.ResourceManager.Instance["Resource"]["Calorie"] + ")";
                    }
                }
                toppings.Add(topp);

                // A topping in both halves is Whole, in only one half is Left or Right, and a
                // half's RemovedPLUs cancels its match. Double follows the owning half's Qty, and
                // for Whole the left half's Qty decides, so left Qty 2 with right Qty 1 gives
                // Whole and Double.
                if (LeftCombo != null)
                {
                    var LeftTopping = LeftCombo.Items.Find(i => i.Plu == t.plu);
                    var RightTopping = RightCombo.Items.Find(i => i.Plu == t.plu);
                    if (LeftCombo.RemovedPLUs != null && LeftCombo.RemovedPLUs.Contains(t.plu))
                    {
                        LeftTopping = null;
                    }
                    if (RightCombo.RemovedPLUs != null && RightCombo.RemovedPLUs.Contains(t.plu))
                    {
                        RightTopping = null;
                    }
                    if (LeftTopping != null && RightTopping != null)
                    {
                        topp.Inst = ToppingInstruction.Whole;
                        topp.Double = LeftTopping.Qty > 1 ? true : false;
                    }
                    else if (LeftTopping != null)
                    {
                        topp.Inst = ToppingInstruction.Left;
                        topp.Double = LeftTopping.Qty > 1 ? true : false;
                    }
                    else if (RightTopping != null)
                    {
                        topp.Inst = ToppingInstruction.Right;
                        topp.Double = RightTopping.Qty > 1 ? true : false;
                    }
                }
                else if (item != null && item.Items != null)
                {
                    // For an item without halves, a child with the topping's PLU that is not in
                    // RemovedPLUs makes it Whole, and any Qty above 1 becomes Double.
                    var whole = item.Items.Find(i => i.Plu == t.plu);
                    if (whole != null)
                    {
                        if (item.RemovedPLUs == null || !item.RemovedPLUs.Contains(t.plu))
                        {
                            topp.Inst = ToppingInstruction.Whole;
                            topp.Double = whole.Qty > 1 ? true : false;
                        }
                    }
                }
            });

            // DefaultPLUs apply only when nothing in this particular list is selected, so one list
            // can show defaults while another keeps the item's own choices. Removed PLUs are
            // skipped.
            if (item != null && item.DefaultPLUs != null)
            {
                if (!toppings.Any(t => t.Inst == ToppingInstruction.Whole)
                    && !toppings.Any(t => t.Inst == ToppingInstruction.Left)
                    && !toppings.Any(t => t.Inst == ToppingInstruction.Right))
                {
                    foreach (int plu in item.DefaultPLUs)
                    {
                        if (item.RemovedPLUs == null || !item.RemovedPLUs.Contains(plu))
                        {
                            var t = toppings.Find(i => i.Plu == plu);
                            if (t != null)
                            {
                                t.Inst = ToppingInstruction.Whole;
                            }
                        }
                    }
                }
            }

            
            // Reads the SPPlu property, which the constructor sets before it builds any topping
            // list. Without a specialty, each DefaultPlus entry that is in this list is set to
            // Whole, without checking RemovedPLUs or the other selections.
            if (SPPlu == null && item != null)
            {
                var Prod = prodList.FirstOrDefault(p => p.plu == item.Plu);
                if (Prod != null && Prod.DefaultPlus != null)
                {
                    Prod.DefaultPlus.ToList().ForEach(d =>
                    {
                        var match = toppings.Where(s => s.Plu == int.Parse(d)).FirstOrDefault();
                        if (match != null)
                        {
                            toppings.Where(s => s.Plu == int.Parse(d)).FirstOrDefault().Inst = ToppingInstruction.Whole;
                        }
                    });
                }
            }

            return toppings;
        }
        /// <summary>
        /// Returns null without a cart item. Sides keep the cart child's Qty instead of a Double
        /// flag, and outside the deal builder one side is always selected.
        /// </summary>
        private List<Topping> BuildSideList(IEnumerable<Product> source, CartItem item = null)
        {
            if (item == null)
                return null;

            var toppings = new List<Topping>();

            foreach (var t in source)
            {
                var topp = new Topping()
                {
                    Plu = t.plu,
                    Name = t.name,
                    ImageUrl = t.ImageUrl
                };

                toppings.Add(topp);

                if (item != null && item.Items != null)
                {
                    var whole = item.Items.Find(i => i.Plu == t.plu);
                    if (whole != null)
                    {
                        // A selected side copies the child's quantity, so a child with Qty 3 gives
                        // a side with Qty 3, which ToItem writes back unchanged.
                        if (item.RemovedPLUs == null || !item.RemovedPLUs.Contains(t.plu))
                        {
                            topp.Inst = ToppingInstruction.Whole;
                            topp.Qty = whole.Qty;
                        }
                    }
                }
            }
            // Defaults come from the item product's DefaultPlus strings and apply only when no
            // side is selected. Each entry must convert to an integer, and default sides get Whole
            // without a Qty.
            if (item != null && item.Product != null && item.Product.DefaultPlus != null)
            {
                if (!toppings.Any(t => t.Inst == ToppingInstruction.Whole)
                    && !toppings.Any(t => t.Inst == ToppingInstruction.Left)
                    && !toppings.Any(t => t.Inst == ToppingInstruction.Right))
                {
                    foreach (string plu in item.Product.DefaultPlus)
                    {
                        int DefaultPLU = Convert.ToInt32(plu);
                        if (item.RemovedPLUs == null || !item.RemovedPLUs.Contains(DefaultPLU))
                        {
                            var t = toppings.Find(i => i.Plu == DefaultPLU);
                            if (t != null)
                            {
                                t.Inst = ToppingInstruction.Whole;
                            }
                        }
                    }
                }
            }
            // Outside the deal builder, when nothing is selected, the first side in online_sort
            // order becomes Whole. For example, sides A, B and C with no cart children and no
            // defaults end with A selected.
            if (!IsDealBuilder && toppings != null && toppings.Count() > 0)
            {
                if (!toppings.Any(t => t.Inst == ToppingInstruction.Whole)
                   && !toppings.Any(t => t.Inst == ToppingInstruction.Left)
                   && !toppings.Any(t => t.Inst == ToppingInstruction.Right))
                {
                    toppings.FirstOrDefault().Inst = ToppingInstruction.Whole;
                }
            }
            return toppings;
        }

        /// <summary>
        /// Constructs half and half item from the OrderBuilderViewModel
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public CartItem CreateHalfHalf(Guid storeId)
        {
            // Looks up the store and the root product in the repository, the same way ToItem does.
            var store = Uow.Instance.RepoOf<Store>().GetById(storeId);
            var item = new CartItem(Plu) { Qty = Qty };
            item.Id = this.ItemId;
            var productRepo = Uow.Instance.Repo<IProductDataRepository<Product>>();
            var product = productRepo.GetByStoreAndPlu(store, Plu).SingleOrDefault();
            var specialitem = default(Product);
            // Only the root item's SPPlu is set here. Unlike ToItem, no specialty defaults are
            // subtracted afterwards.
            if (SPPlu != null && SPPlu > 0)
            {
                item.SPPlu = SPPlu.Value;
                specialitem = productRepo.GetByStoreAndPlu(store, SPPlu.Value).SingleOrDefault();
            }


            // Splits into halves when a half specialty is positive or a meat, veggie or
            // crust-topper entry is on one half; sauces and cheeses do not count here, though they
            // do in ToItem.
            if (LSPPlu > 0 || RSPPlu > 0 || ((MeatToppings != null && MeatToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (VeggieToppings != null && VeggieToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (CrustToppers != null && CrustToppers.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))))
            {
                // The store must have exactly one P1 product and one P2 product, because
                // SingleOrDefault allows at most one and their PLUs are read right after.
                var pleft = productRepo.GetByStore(store, true, true).SingleOrDefault(p => p.prodType == "P1");
                var pright = productRepo.GetByStore(store, true, true).SingleOrDefault(p => p.prodType == "P2");
                var leftHalf = new CartItem(pleft.plu);
                var rightHalf = new CartItem(pright.plu);

                item.Items.Add(leftHalf);
                item.Items.Add(rightHalf);
                if (LSPPlu > 0)
                {
                    // The half's specialty child PLU is the specialty PLU plus the half product's
                    // offset plus the root product's offset. For example, 500, 1000 and 20 give
                    // child 1520, and the specialty PLU 500 is passed as the second argument.
                    leftHalf.Items.Add(new CartItem(LSPPlu.Value + pleft.SPOffset + product.SPOffset, LSPPlu.Value) { Qty = 1 });
                }
                if (RSPPlu > 0)
                {
                    rightHalf.Items.Add(new CartItem(RSPPlu.Value + pright.SPOffset + product.SPOffset, RSPPlu.Value) { Qty = 1 });
                }

                // A value of -1 is not above 0, so it neither adds a specialty child nor starts
                // the half split by itself. It copies Left and Whole entries into the left half,
                // without Double quantities, once a one-sided topping has started the split, and
                // every list used here must be non-null.
                if (LSPPlu == -1)
                {
                    foreach (var t in MeatToppings.Where(t => t.Inst == ToppingInstruction.Left || t.Inst == ToppingInstruction.Whole))
                    {
                        leftHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in VeggieToppings.Where(t => t.Inst == ToppingInstruction.Left || t.Inst == ToppingInstruction.Whole))
                    {
                        leftHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in CrustToppers.Where(t => t.Inst == ToppingInstruction.Left || t.Inst == ToppingInstruction.Whole))
                    {
                        leftHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in Sauces.Where(t => t.Inst == ToppingInstruction.Left || t.Inst == ToppingInstruction.Whole))
                    {
                        leftHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in Cheeses.Where(t => t.Inst == ToppingInstruction.Left || t.Inst == ToppingInstruction.Whole))
                    {
                        leftHalf.Items.Add(new CartItem(t.Plu));
                    }
                }

                // Mirror of the left copy: Right and Whole entries from the same five lists go to
                // the right half.
                if (RSPPlu == -1)
                {
                    foreach (var t in MeatToppings.Where(t => t.Inst == ToppingInstruction.Right || t.Inst == ToppingInstruction.Whole))
                    {
                        rightHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in VeggieToppings.Where(t => t.Inst == ToppingInstruction.Right || t.Inst == ToppingInstruction.Whole))
                    {
                        rightHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in CrustToppers.Where(t => t.Inst == ToppingInstruction.Right || t.Inst == ToppingInstruction.Whole))
                    {
                        rightHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in Sauces.Where(t => t.Inst == ToppingInstruction.Right || t.Inst == ToppingInstruction.Whole))
                    {
                        rightHalf.Items.Add(new CartItem(t.Plu));
                    }

                    foreach (var t in Cheeses.Where(t => t.Inst == ToppingInstruction.Right || t.Inst == ToppingInstruction.Whole))
                    {
                        rightHalf.Items.Add(new CartItem(t.Plu));
                    }
                }
            }
            // Bake and cut children always go on the root item, never on a half.
            if (BakeStyle != 0)
            {
                item.Items.Add(new CartItem(BakeStyle));
            }
            if (CutStyle != 0)
            {
                item.Items.Add(new CartItem(CutStyle));
            }
            return item;
        }


        /// <summary>
        /// Rebuilds the cart item from the posted lists. With halves, toppings are split into left
        /// and right children and each half's specialty defaults are subtracted. Otherwise toppings
        /// go directly under the root item and the root specialty's defaults are subtracted. citem,
        /// when given, limits which removal markers the root item gets.
        /// </summary>
        public CartItem ToItem(Guid storeId, CartItem citem = null)
        {
            
            var store = Uow.Instance.RepoOf<Store>().GetById(storeId);
            var item = new CartItem(Plu) { Qty = Qty };
            item.Id = this.ItemId;
            var productRepo = Uow.Instance.Repo<IProductDataRepository<Product>>();
            var product = productRepo.GetByStoreAndPlu(store, Plu).SingleOrDefault();
            var specialitem = default(Product);
            // Any positive half specialty, or any one-sided entry in the meat, veggie, cheese,
            // crust-topper, sauce-topping or cheese-topping lists, turns on the half layout;
            // sauces alone do not.
            if (LSPPlu > 0 || RSPPlu > 0 || ((MeatToppings != null && MeatToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (VeggieToppings != null && VeggieToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (Cheeses != null && Cheeses.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (CrustToppers != null && CrustToppers.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (SauceToppings != null && SauceToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))
                || (CheeseToppings != null && CheeseToppings.Any(t => t.Inst == ToppingInstruction.Left
                                                    || t.Inst == ToppingInstruction.Right))))
            {
                // The store needs exactly one P1 product and one P2 product; their PLUs become the
                // left and right half children.
                var pleft = productRepo.GetByStore(store, true, true).SingleOrDefault(p => p.prodType == "P1");
                var pright = productRepo.GetByStore(store, true, true).SingleOrDefault(p => p.prodType == "P2");
                var lspecial = default(Product);
                var rspecial = default(Product);
                var leftHalf = new CartItem(pleft.plu);
                var rightHalf = new CartItem(pright.plu);

                item.Items.Add(leftHalf);
                item.Items.Add(rightHalf);
                // A whole-item specialty is copied onto both halves when either half has no value
                // yet. This overwrites a half that has one, so LSPPlu 7 with RSPPlu null becomes
                // SPPlu on both sides, and it also changes this model's properties.
                if (SPPlu > 0)
                {
                    if (LSPPlu == null || RSPPlu == null)
                    {
                        LSPPlu = SPPlu;
                        RSPPlu = SPPlu;
                    }
                }
                if (LSPPlu > 0)
                {
                    // Same PLU rule as CreateHalfHalf: specialty PLU plus the half offset plus the
                    // root product offset. The specialty product is also loaded so its defaults
                    // can be subtracted below.
                    leftHalf.Items.Add(new CartItem(LSPPlu.Value + pleft.SPOffset + product.SPOffset, LSPPlu.Value) { Qty = 1 });
                    lspecial = productRepo.GetByStoreAndPlu(store, LSPPlu.Value).SingleOrDefault();
                }
                if (RSPPlu > 0)
                {
                    rightHalf.Items.Add(new CartItem(RSPPlu.Value + pright.SPOffset + product.SPOffset, RSPPlu.Value) { Qty = 1 });
                    rspecial = productRepo.GetByStoreAndPlu(store, RSPPlu.Value).SingleOrDefault();
                }
                // Left goes to the left half, Right to the right half, and Whole to both, with Qty
                // 2 when Double and 1 otherwise.
                if (MeatToppings != null)
                    foreach (var t in MeatToppings.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }

                if (VeggieToppings != null)
                    foreach (var t in VeggieToppings.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }

                if (CrustToppers != null)
                    foreach (var t in CrustToppers.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }

                // Entries with Plu 0, which are the Regular placeholders, are skipped here and in
                // the lists below.
                if (Sauces != null)
                    foreach (var t in Sauces.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {
                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }

                if (Cheeses != null)
                    foreach (var t in Cheeses.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {

                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }
                if (CheeseToppings != null)
                    foreach (var t in CheeseToppings.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {

                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }
                if (SauceToppings != null)
                    foreach (var t in SauceToppings.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {

                        //intructions - 1st bit => left, second => right, third => whole
                        if (t.Inst == ToppingInstruction.Left)
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Right)
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        if (t.Inst == ToppingInstruction.Whole)
                        {
                            leftHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                            rightHalf.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                        }
                    }
                // Reverses the constructor's merge for the left specialty. A default topping still
                // present loses one unit, so a doubled topping becomes one extra, or is removed
                // when at Qty 1, since the specialty already includes it. A default no longer
                // present is recorded as removed.
                if (lspecial != null)
                {
                    foreach (var plu in lspecial.SubPlus)
                    {
                        {
                            var lTopping = leftHalf.Items.FirstOrDefault(p => p.Plu == plu);
                            if (lTopping == null)
                            {
                                // Each default PLU must exist in the store, because p.Category is
                                // read when a marker is added.
                                var p = productRepo.GetByStoreAndPlu(store, plu).FirstOrDefault();
                                var prodModPlu = productRepo.GetByStoreAndPlu(store, plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                                // A removed default gets a marker child at PLU plus offset,
                                // flagged IsRemoved and carrying the offset. For example, 100 with
                                // offset 2000 becomes child 2100. Toppings in OnlineDefaulPlus, or
                                // offered in the Cheeses or Sauces lists, go into RemovedPLUs
                                // instead.
                                if (lspecial.OnlineDefaulPlus == null || !lspecial.OnlineDefaulPlus.Contains(plu))
                                {
                                    if (Cheeses == null || !Cheeses.Any(c => c.Plu == plu))
                                    {
                                        if (Sauces == null || !Sauces.Any(c => c.Plu == plu))
                                        {
                                            leftHalf.Items.Add(new CartItem(plu + prodModPlu) { IsRemoved = true, NoOffSet = prodModPlu, Category = p.Category });
                                            continue;
                                        }
                                    }
                                }
                                // The half's RemovedPLUs list is created on first use, so a half
                                // with nothing removed keeps it null.
                                if (leftHalf.RemovedPLUs == null)
                                {
                                    leftHalf.RemovedPLUs = new List<int>();
                                }
                                leftHalf.RemovedPLUs.Add(plu);
                            }
                            else if (lTopping.Qty > 1)
                            {
                                lTopping.Qty--;
                            }
                            else
                            {
                                leftHalf.Items.Remove(lTopping);
                            }
                        }
                    }
                }
                // Same subtraction for the right specialty's defaults, applied to the right half.
                if (rspecial != null)
                    foreach (var plu in rspecial.SubPlus)
                    {
                        {
                            var rTopping = rightHalf.Items.FirstOrDefault(p => p.Plu == plu);
                            if (rTopping == null)
                            {
                                var p = productRepo.GetByStoreAndPlu(store, plu).FirstOrDefault();
                                var prodModPlu = productRepo.GetByStoreAndPlu(store, plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                                if (rspecial.OnlineDefaulPlus == null || !rspecial.OnlineDefaulPlus.Contains(plu))
                                {

                                    if (Cheeses == null || !Cheeses.Any(c => c.Plu == plu))
                                    {
                                        if (Sauces == null || !Sauces.Any(c => c.Plu == plu))
                                        {
                                            rightHalf.Items.Add(new CartItem(plu + prodModPlu) { IsRemoved = true,NoOffSet= prodModPlu, Category = p.Category });
                                            continue;
                                        }
                                    }
                                }
                                if (rightHalf.RemovedPLUs == null)
                                {
                                    rightHalf.RemovedPLUs = new List<int>();
                                }
                                rightHalf.RemovedPLUs.Add(plu);
                            }
                            else if (rTopping.Qty > 1)
                            {
                                rTopping.Qty--;
                            }
                            else
                            {
                                rightHalf.Items.Remove(rTopping);
                            }

                        }
                    }
            }
            else
            {
                // Without halves, a positive SPPlu is stored on the root item, and its defaults
                // are subtracted after bake and cut are added.
                if (SPPlu > 0)
                {
                    item.SPPlu = SPPlu.Value;
                    specialitem = productRepo.GetByStoreAndPlu(store, SPPlu.Value).SingleOrDefault();
                }
                if (MeatToppings != null)
                    foreach (var t in MeatToppings.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        // Meat and veggie entries take a Qty above 1 when there is one; otherwise
                        // Double gives 2 and a single gives 1.
                        if (t.Qty > 1)
                            item.Items.Add(new CartItem(t.Plu) { Qty = t.Qty });
                        else
                            item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }

                if (VeggieToppings != null)
                    foreach (var t in VeggieToppings.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        if (t.Qty > 1)
                            item.Items.Add(new CartItem(t.Plu) { Qty = t.Qty });
                        else
                            item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }

                if (CrustToppers != null)
                    foreach (var t in CrustToppers.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }

                // Sides keep their own Qty unchanged.
                if (Sides != null)
                    foreach (var t in Sides.Where(t => t.Inst != ToppingInstruction.None))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Qty });
                    }

                if (Sauces != null)
                    foreach (var t in Sauces.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }
                if (Cheeses != null)
                    foreach (var t in Cheeses.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }
                if (CheeseToppings != null)
                    foreach (var t in CheeseToppings.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }
                if (SauceToppings != null)
                    foreach (var t in SauceToppings.Where(t => t.Inst != ToppingInstruction.None && t.Plu > 0))
                    {
                        item.Items.Add(new CartItem(t.Plu) { Qty = t.Double ? 2 : 1 });
                    }
            }
            if (BakeStyle != 0)
            {
                item.Items.Add(new CartItem(BakeStyle));
            }
            if (CutStyle != 0)
            {
                item.Items.Add(new CartItem(CutStyle));
            }
            // Subtracts the root specialty's defaults as the half branches do. With citem given, a
            // removed default gets a marker only when citem already has a child at the marker PLU;
            // otherwise it goes into RemovedPLUs. For example, default 100 with offset 2000 and no
            // child 2100 in citem is recorded in RemovedPLUs.
            if (specialitem != null && specialitem.SubPlus != null)
            {
                foreach (var plu in specialitem.SubPlus)
                {
                    {
                        // Offset rule as in the constructor: the first four characters of
                        // prodModPLU as a number, 61 when prodModPLU is empty, or 0 when the store
                        // has no product with this PLU.
                        var prodModPlu = productRepo.GetByStoreAndPlu(store, plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                        var ToppingItem = item.Items.FirstOrDefault(p => p.Plu == plu);
                        if (ToppingItem == null)
                        {
                            if (specialitem.OnlineDefaulPlus == null || !specialitem.OnlineDefaulPlus.Contains(plu))
                            {
                                if (Cheeses == null || !Cheeses.Any(c => c.Plu == plu))
                                {
                                    if (Sauces == null || !Sauces.Any(c => c.Plu == plu))
                                    {
                                        if (citem == null || citem.Items.Any(p => p.Plu == plu + prodModPlu))
                                        {
                                            item.Items.Add(new CartItem(plu + prodModPlu) { IsRemoved = true, NoOffSet = prodModPlu, Category = productRepo.GetByStoreAndPlu(store, plu).FirstOrDefault().Category });
                                            continue;
                                        }
                                    }
                                }
                            }
                            if (item.RemovedPLUs == null)
                            {
                                item.RemovedPLUs = new List<int>();
                            }
                            item.RemovedPLUs.Add(plu);
                        }
                        else if (ToppingItem?.Qty > 1)
                        {
                            // A kept default with Qty above 1 loses one unit, since the specialty
                            // already includes one. At Qty 1 the child is removed instead.
                            ToppingItem.Qty--;
                        }
                        else
                        {
                            item.Items.Remove(ToppingItem);
                        }
                    }
                }
            }
            return item;
        }
    }
}
