/*
 * Builds the display model for one product sub-category on an ordering page. The constructor
 * filters the product list to that sub-category and takes the product with the lowest online_sort
 * as the source of name, description, PLU, categories and display flags. The image comes from the
 * product with the lowest PLU. Size choices come from the matching products that have a size, and
 * a quantity list is added when ShowQty is set. When a store ID is given, it also prices the PLU
 * at that store, looks up calories and reads size and crust labels from the store's builder
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BRASALIX.Models;
using BRASALIX;
using BRASALIX.Utility;
using System.Web.UI;
using BriveVex.Models;
using Web.Utility;

namespace BriveVex.Models
{
    public class OrderItemViewModel : IOrderItemViewModel
    {
        public OrderItemViewModel() { }
        /// <summary>
        /// Only calls with a StoreID fill Price, Calorie, SizeText and CrustText; otherwise they
        /// stay at zero, null, null and empty string.
        /// </summary>
        public OrderItemViewModel(string category, string subCategory, IEnumerable<Product> prodList, Guid? StoreID = null, long? OrderTypeId = null)
        {         
            this.Category = category;
            var products = prodList.Where(p => p.SubCategory == subCategory);
            // The first product in online_sort order drives the shown fields, so for items sorted
            // 3 and 1 the name and PLU come from the sort-1 item.
            var orderProd = products.OrderBy(p => p.online_sort);
            this.Categories = orderProd.FirstOrDefault().Categories;
            this.Plu = orderProd.FirstOrDefault().plu;
            // The image product is chosen by lowest PLU and can differ from the online_sort lead;
            // with no prodimg the URL is the image store base, then the PLU, then ".jpg".
            var prod = products.OrderBy(p => p.plu).FirstOrDefault();
            this.ImageUrl = string.IsNullOrEmpty(prod.prodimg) ? AppSettings.ImageStoreUrl + prod.plu.ToString() + ".jpg" : AppSettings.ImageStoreUrl + prod.prodimg;
            this.Name = subCategory;
            this.Name = orderProd.FirstOrDefault().name;
            this.Description = orderProd.FirstOrDefault().online_description;

            // Each size option's value is the product's PLU, so picking a size picks a product;
            // options keep online_sort order and products with an empty Size are left out.
            this.SizeSelection = new List<SelectListItem>();
            var prods = (from p in prodList
                         where p.SubCategory == subCategory
                         select p).OrderBy(p => p.online_sort);
            foreach (var p in prods)
            {
                if (!string.IsNullOrEmpty(p.Size))
                {
                    SizeSelection.Add(new SelectListItem()
                    {
                        Value = p.plu.ToString(),
                        Text = p.Size
                    });
                }
            }
            // These flags come from the same lead product as the name and PLU, so setting them on
            // other sizes has no effect here.
            NoBuilder = orderProd.FirstOrDefault().nobuilder;
            NoAddToCart = orderProd.FirstOrDefault().NoAddToCart;
            ShowQty = orderProd.FirstOrDefault().ShowQty;
            NoAddToCartText = orderProd.FirstOrDefault().NoAddToCartText;
            HideName = orderProd.FirstOrDefault().HideName;
            HideDescription = orderProd.FirstOrDefault().HideDescription;
            if (ShowQty)
            {
                QtySelection = new List<SelectListItem>();
                // Quantity choices run from 1 to 10, because the loop stops before 11.
                for (int i = 1; i < 11; i++)
                {
                    QtySelection.Add(new SelectListItem()
                    {
                        Value = i.ToString(),
                        Text = i.ToString()
                    });
                }
            }
            IEnumerable<Product> prodComb = null;
            if (category == ProductCategory.CUSTOM_BUILD.ToString())
            {
               

                prodComb = (from p in prodList
                            where (p.Categories.Contains(subCategory) && p.Categories.Contains(ProductCategory.NON_PIZZA.ToString())) || p.Categories.Contains(ProductCategory.ANY_PIZZA.ToString())
                            select p);

            }
            else
            {
                prodComb = (from p in prodList
                            where p.Categories.Contains(subCategory) && p.Categories.Contains(ProductCategory.CUSTOM_BUILD_COMBO.ToString())
                            select p);
                if (!prodComb.Any())
                {
                    prodComb = (from p in prodList
                                where p.Categories.Contains(category) && p.Categories.Contains(ProductCategory.CUSTOM_BUILD_COMBO.ToString())
                                select p);
                }
            }

            // Pricing needs a store: the CartItem for the lead PLU is set to that store and order
            // type before SubTotal is read into Price.
            if (prod != null && StoreID!=null)
            {
                CartItem item = new CartItem(Plu);
                item.SetStore(StoreID.Value, true, OrderTypeId);
                this.Price = item.SubTotal;


                int calorie = 0;
                calorie += ProductCalorieModel.GetCalorieCount(this.Plu, StoreID.Value);

                // Calorie text is only set for a positive count, as the number followed by the
                // localized "Calorie" resource, so a count of 0 leaves Calorie null.
                if (calorie > 0)
                {
                    this.Calorie = calorie.ToString() + ResourceManager.Instance["Resource"]["Calorie"];
                }

                // The builder for this store and category supplies labels: the first section of
                // Type "Size" sets SizeText and the first of Type "Crust" sets CrustText, and a
                // missing section leaves that field unchanged.
                var pizzaBuilder = new BuilderSectionViewModel(StoreID.Value, Category);
                if (pizzaBuilder != null && pizzaBuilder.BuilderSection1 != null)
                {
                    var builderSection = pizzaBuilder.BuilderSection1.Sections.Where(s => s.Type == "Size").FirstOrDefault();
                    if (builderSection != null)
                        this.SizeText = builderSection.Title;
                    var builderSection2 = pizzaBuilder.BuilderSection1.Sections.Where(s => s.Type == "Crust").FirstOrDefault();
                    if (builderSection2 != null)
                        this.CrustText = builderSection2.Title;
                }
            }
        }

        /// <summary>
        /// Display flags are set through protected setters, so only this class or a subclass can
        /// change them.
        /// </summary>
        public bool NoBuilder { get; protected set; }
        public bool NoAddToCart { get; protected set; }
        public string NoAddToCartText { get; protected set; }
        public string SizeText { get;  set; }
        public string CrustText { get;  set; } = "";
        public bool HideName { get; protected set; }
        public bool HideDescription { get; protected set; }
        public bool ShowQty { get; protected set; }
        public List<SelectListItem> SizeSelection { get;protected set; }
        public List<SelectListItem> QtySelection { get; protected set; }
        public List<SelectListItem> BaseSelection { get; protected set; }
        public List<CartItem> SubItems { get; protected set; }
        public string ImageUrl { get; set; }
        public string Category { get; set; }
        public string[] Categories { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Plu { get; set; }
        public int SPPlu { get; set; }
        public decimal Price { get; set; }
        public string Calorie { get; set; }
    }
}
