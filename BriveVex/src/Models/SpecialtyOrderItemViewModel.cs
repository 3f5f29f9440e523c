/*
 * Builds the data for the modal of one specialty item from a product query. The constructor finds
 * the specialty product by category and subcategory name, and gathers its "P" variants into base
 * and size choices. It then picks a default Plu from those choices and prices it for a store. It
 * also sums calories across the chosen variant, the specialty product and its sub-items. Later
 * blocks read the Plu and SPPlu values that earlier blocks set, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BRASALIX.Models;
using Web.Utility;

namespace BriveVex.Models
{
    //View model for the modal
    public class SpecialtyOrderItemViewModel : OrderItemViewModel
    {
        /// <summary>
        /// Sets nothing itself and leaves every property of this class unassigned.
        /// </summary>
        public SpecialtyOrderItemViewModel()
        {

        }
        public SpecialtyOrderItemViewModel(string category, string subCategory, IQueryable<Product> prodList, Guid? StoreID = null,long? OrderTypeId=null)
        {
            Category = category;
            // Image 
            var SpecialtyProduct = prodList.Where(p => p.Categories.Contains(category) && p.name == subCategory).FirstOrDefault(p => p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST");
            // SpecialtyProduct above is the first product in the category whose name equals
            // subCategory and whose prodType starts with "S", except "SC", "SB" and "ST"; for
            // example "SP" qualifies and "SB" does not. calCount then adds the calories of the
            // chosen variant, the specialty product and each sub-item.
            var calCount = 0;

            // SPPlu, ImageUrl and Description are set only when a specialty product was found.
            if (SpecialtyProduct!=null)
            {
                SPPlu = SpecialtyProduct.plu;
                if (!string.IsNullOrEmpty(SpecialtyProduct.prodimg))
                {
                    ImageUrl = AppSettings.ImageStoreUrl + SpecialtyProduct.prodimg;
                }
                else
                {
                    // With no prodimg, the image falls back to the plu, so plu 1234 gives
                    // ImageStoreUrl + "1234.jpg".
                    ImageUrl = AppSettings.ImageStoreUrl + SpecialtyProduct.plu + ".jpg";
                }
                Description = SpecialtyProduct.online_description;
            }

            // Get Products of the SP category
            IQueryable<Product> SpecialtyList = prodList.Where(p => p.Categories.Contains(category) && p.Categories.Contains("SP") && p.prodType != null && p.prodType.StartsWith("P")).OrderBy(p => p.plu);

            // Set the modal on the last subcategory crumb
            Name = subCategory;
            // Initialize Lists
            BaseSelection = new List<SelectListItem>();
            SizeSelection = new List<SelectListItem>();

            // Get Product Bases
            if (prodList.Where(p => p.Categories.Contains(category) && p.name == subCategory).Any())
            {  
                // Get Product Variants
                List<Product> SubProducts = SpecialtyList.OrderBy(p => p.online_sort).ToList();

                // The variants come in online_sort order, so for duplicates the first variant
                // wins. BaseSelection gets one entry per distinct non-empty SubCategory.
                // SizeSelection gets one entry per distinct non-empty Size, but only when some
                // product in the category, named subCategory ignoring case, has that same Size.
                SubProducts.ForEach(
                    p =>
                    {
                        // Populate Selections
                        if (!string.IsNullOrEmpty(p.SubCategory) && !BaseSelection.Any(s => s.Text == p.SubCategory))
                        {
                            BaseSelection.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.SubCategory });
                        }

                        if (prodList.Any(o => o.Categories.Contains(category) && !string.IsNullOrEmpty(o.name) && o.name.ToLower() == subCategory.ToLower() && o.Size == p.Size) && !string.IsNullOrEmpty(p.Size) && !SizeSelection.Any(s => s.Text == p.Size))
                        {
                            SizeSelection.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.Size });
                        }
                    }
                );
            }

            // With no choices at all, the modal uses the specialty product's own plu.
            if (!SizeSelection.Any() && !BaseSelection.Any())
            {
                this.Plu = SPPlu;
            }
            else
            {
                // The order of preference is a size whose text contains "Large-14", then the first
                // size for "Salad", then the first base. If none applies, for example a non-salad
                // with only sizes, Plu is left as it was. int.Parse succeeds because every Value
                // came from plu.ToString().
                var preselect = this.SizeSelection.Find(x => x.Text.Contains("Large-14"));
                if (preselect != null)
                {
                    this.Plu = int.Parse(preselect.Value);
                }
                else if (category == "Salad" && SizeSelection.Any())
                {
                    this.Plu = int.Parse(this.SizeSelection[0].Value);
                }
                else if (BaseSelection.Any())
                {
                    this.Plu = int.Parse(this.BaseSelection[0].Value);
                }
                calCount = ProductCalorieModel.GetCalorieCount(prodList.Where(s => s.plu == this.Plu).FirstOrDefault(), StoreID, null, true);
            }

            // Base and SubItem Pricing 
            if (SpecialtyProduct != null && StoreID != null)
            {
                CartItem SubProduct = new CartItem();
                // A Plu of 0 prices the specialty product alone, while a positive Plu prices the
                // variant together with it. The price is taken from SubTotal only after SetStore
                // has applied the store.
                if (this.Plu == 0)
                {
                    SubProduct = new CartItem(SPPlu);
                }
                if (this.Plu > 0)
                {
                    SubProduct = new CartItem(this.Plu, SPPlu);
                }
                SubProduct.SetStore((Guid)StoreID, true, OrderTypeId);
                Price = SubProduct.SubTotal;
                calCount = calCount + ProductCalorieModel.GetCalorieCount(prodList.Where(s => s.plu == SPPlu).FirstOrDefault(), StoreID.Value, null, true);
            }

            // SubItems is always a list, even when the product has no SubPlus.
            SubItems = new List<CartItem>();
            if (SpecialtyProduct != null && SpecialtyProduct.SubPlus != null)
            {

                foreach (var sPlu in SpecialtyProduct.SubPlus)
                {
                    // SingleOrDefault throws if more than one product shares this plu.
                    var subs = prodList.SingleOrDefault(pp => pp.plu == sPlu);
                    SubItems.Add(new CartItem(sPlu) { Product = subs });
                    Product SubSpecialtyProduct = prodList.Where(s => s.plu == SPPlu).FirstOrDefault();
                    calCount = calCount + ProductCalorieModel.GetCalorieCount(subs, StoreID, SubSpecialtyProduct, true);
                }
            }
            // Populate Properties
            if (SpecialtyProduct != null)
            {
                this.NoBuilder = SpecialtyProduct.nobuilder;
                this.NoAddToCart = SpecialtyProduct.NoAddToCart;
                this.ShowQty = SpecialtyProduct.ShowQty;
                this.NoAddToCartText = SpecialtyProduct.NoAddToCartText;
            }

            //Populate Quantity Selection
            if (ShowQty)
            {
                QtySelection = new List<SelectListItem>();
                // Offers quantities 1 through 10.
                for (int i = 1; i < 11; i++)
                {
                    QtySelection.Add(new SelectListItem { Value = i.ToString(), Text = i.ToString() });
                }
            }
            // For example, a calCount of 450 becomes "450" followed by the resource's Calorie
            // text; zero or less gives an empty string.
            if (calCount > 0)
                this.Calorie = calCount + ResourceManager.Instance["Resource"]["Calorie"];
            else
                this.Calorie = "";
        }
    }
}
