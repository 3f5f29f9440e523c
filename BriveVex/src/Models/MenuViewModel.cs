/*
 * Builds menu category lists for a storefront from the menus held by the shared Navigation
 * instance and from a product query. The constructor stores the product query and parses the store
 * id. GetAllMenuCategoriesByStore expands one store's main-menu entries into categories and caches
 * the result. GetCategory finds one main-menu entry, reads a category name and an optional filter
 * from its link, and wraps the matching products in order item view models. GetCategory reads
 * ActiveProducts and StoreId, so it needs the two-argument constructor; the parameterless one
 * leaves both unset.
 */
using BRASALIX.Models;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace BriveVex.Models
{
    public class MenuViewModel
    {
        public List<MenuCategory> MenuItems { get; private set; }
        IQueryable<Product> ActiveProducts;
        Guid StoreId;
        /// <summary>
        /// GetAllMenuCategoriesByStore replaces this provider with a new one on each call.
        /// </summary>
        MemoryCacheProvider cache = new MemoryCacheProvider();
        string cacheKey;
        public MenuViewModel()
        {
        }
        /// <summary>
        /// storeId must be a Guid string, or the Guid constructor throws.
        /// </summary>
        public MenuViewModel(IQueryable<Product> _ActiveProducts, string storeId)
        {
            string typeName = typeof(MenuCategory).Name;
            // The key is the type name plus the store id, for example "MenuCategory_" followed by
            // the id string.
            cacheKey = typeName + "_" + storeId;

            var model = cache.Get(cacheKey) as List<MenuCategory>;

            this.ActiveProducts = _ActiveProducts;

            this.StoreId = new Guid(storeId);
        }

        /// <summary>
        /// The cache key is catname plus "_" plus the store id, so the default empty catname gives
        /// "_" followed by the id; catname affects only the key, not which entries are built.
        /// </summary>
        public List<MenuCategory> GetAllMenuCategoriesByStore(Guid Store_Id, string catname = "")
        {
            List<IMenuItem> storeMenuList = Navigation.Instance.MainMenu.Where(s => s.StoreId.Value == Store_Id).ToList();
            List<MenuCategory> storeCategory = new List<MenuCategory>();
            cache = new MemoryCacheProvider();
            string cachekey = catname + "_" + Store_Id.ToString();
            storeCategory = cache.Get(cachekey) as List<MenuCategory>;
            // A cache hit returns at once and leaves the MenuItems property unchanged.
            if (storeCategory != null) return storeCategory;
            MenuItems = new List<MenuCategory>();
            foreach (var categoryGroup in storeMenuList)
            {
                // Points just past "name=" (five characters), or 0 when the link has none; for
                // "Menu?name=Pizza,Wings" the substring below is "Pizza,Wings".
                var startIndex = categoryGroup.LinkUrl.IndexOf("name=") != -1 ? categoryGroup.LinkUrl.IndexOf("name=") + 5 : 0;

                if (startIndex > 0)
                {
                    string catList = categoryGroup.LinkUrl.Substring(startIndex);
                    string[] catArray = catList.Split(',');
                    foreach (var catgroup in catArray)
                    {
                        // Each comma-separated value becomes its own entry, all sharing the menu's
                        // display name, so "Pizza,Wings" yields two entries linked to "Pizza" and
                        // "Wings".
                        MenuItems.Add(new MenuCategory { Name = categoryGroup.Display, Description = "", Link = catgroup, ShowImagesOnMenu = categoryGroup.ShowImagesOnMenu });
                    }

                }
                else
                {
                    MenuCategory menuItem = new MenuCategory { Link = categoryGroup.LinkUrl, Name = categoryGroup.Display };
                    if (menuItem.Link.ToLower().Contains("orderbuilder"))
                    {
                        menuItem.Link = categoryGroup.LinkUrl;
                    }
                    menuItem.Name = categoryGroup.Display;
                    menuItem.Description = "";
                    menuItem.ShowImagesOnMenu = categoryGroup.ShowImagesOnMenu;
                    MenuItems.Add(menuItem);

                }
            }
            // Only non-empty lists are cached, so an empty result is rebuilt on every call.
            if (MenuItems.Any()) cache.Set(cachekey, MenuItems, 60, true);
            return MenuItems;
        }

        public List<MenuCategory> GetCategory(string name, int OrderTypeId)
        {
            // Hyphens become spaces before matching Display, so "Side-Orders" matches "Side
            // Orders".
            name = name.Replace('-', ' ');
            var SelectedMenu = Navigation.Instance.MainMenu.Where(s => s.StoreId.Value == StoreId && s.Display == name).FirstOrDefault();
            // For names containing "FundRaise", the top menu is searched by link instead,
            // replacing any main-menu match.
            if (name.Contains("FundRaise")) SelectedMenu = Navigation.Instance.TopMenu.Where(s => s.StoreId.Value == StoreId && s.LinkUrl.Contains(name)).FirstOrDefault();
            if (SelectedMenu == null)
            {
                return new List<MenuCategory>();
            }
            // Without "name=" the index is 0 and the whole link becomes the category name.
            var startIndex = SelectedMenu.LinkUrl.IndexOf("name=") != -1 ? SelectedMenu.LinkUrl.IndexOf("name=") + 5 : 0;
            string categoryName = SelectedMenu.LinkUrl.Substring(startIndex);
            string filter = SelectedMenu.LinkUrl;
            List<MenuCategory> categories = new List<MenuCategory>();
            // Only the first two '&' parts are used: "x?name=Pizza&ExcludeCategory=Vegan" gives
            // category "Pizza" and filter "ExcludeCategory=Vegan". With no '&', the filter stays
            // the whole link.
            string[] arrSplit = categoryName.Split('&');
            if (arrSplit.Length > 1)
            {
                categoryName = arrSplit[0];
                filter = arrSplit[1];
            }
            MenuCategory menuCategory = new MenuCategory();
            // Products whose prodType starts with "S", other than SC, SB and ST, are listed by
            // name in online_sort order, and each name becomes a specialty item.
            var products = this.ActiveProducts.Where(p => p.prodType != null && p.prodType.StartsWith("S")
                && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST"
            && p.Categories.Contains(categoryName))
              .OrderBy(p => p.online_sort)
              .Select(p => p.name).ToList();
            if (products.Any())
            {
                products.ForEach(subCategory =>
                {
                    var item = new SpecialtyOrderItemViewModel(categoryName, subCategory, this.ActiveProducts, this.StoreId, OrderTypeId);

                    menuCategory.Items.Add(item);
                });
            }
            else
            {
                // Otherwise each distinct non-empty SubCategory becomes an item built from
                // products matching either the category or that subcategory.
                products = this.ActiveProducts.Where(p => p.Categories.Contains(categoryName) && p.SubCategory != null && p.SubCategory != "")
                     .OrderBy(p => p.online_sort).Select(p => p.SubCategory).Distinct().ToList();
                products.ForEach(subCategory =>
                {
                    var item = new OrderItemViewModel(categoryName, subCategory, this.ActiveProducts.Where(p => p.Categories.Contains(categoryName) || p.Categories.Contains(subCategory)).ToList(), this.StoreId, OrderTypeId);
                    menuCategory.Items.Add(item);
                });
            }
            // ExcludeCategory is tested first because it also contains "Category" and would
            // otherwise be taken as an include filter. The value after the last '=' names the
            // category to drop.
            if (filter.Contains("ExcludeCategory"))
            {
                string querySplit = filter.Split('&').Where(s => s.StartsWith("ExcludeCategory")).FirstOrDefault();
                if (!string.IsNullOrEmpty(querySplit))
                    querySplit = querySplit.Split('=').LastOrDefault();
                menuCategory.Items = menuCategory.Items.Where(s => !s.Categories.Any(g => g == querySplit)).ToList();
            }
            else if (filter.Contains("Category"))
            {
                // Keeps only items whose Categories include the value after the last '='.
                string querySplit = filter.Split('&').Where(s => s.StartsWith("Category")).FirstOrDefault();
                if (!string.IsNullOrEmpty(querySplit))
                    querySplit = querySplit.Split('=').LastOrDefault();
                menuCategory.Items = menuCategory.Items.Where(s => s.Categories.Any(g => g == querySplit)).ToList();
            }
            menuCategory.Name = name;

            menuCategory.Description = "";
            menuCategory.Category = categoryName;
            menuCategory.ShowImagesOnMenu = SelectedMenu.ShowImagesOnMenu;
            // When items exist, the category is replaced by the first item's Category.
            if (menuCategory.Items.Count() > 0) menuCategory.Category = menuCategory.Items.FirstOrDefault().Category;
            categories.Add(menuCategory);
            return categories;

        }
        /// <summary>
        /// Top-menu entries are not filtered by store; only link and display text are copied.
        /// </summary>
        public List<MenuCategory> GetTopMenus()
        {
            var topMenuList = Navigation.Instance.TopMenu.ToList();
            List<MenuCategory> topMenus = new List<MenuCategory>();

            foreach (var categoryGroup in topMenuList)
            {
                var menuItem = new MenuCategory { Link = categoryGroup.LinkUrl, Name = categoryGroup.Display };
                topMenus.Add(menuItem);
            }
            return topMenus;
        }
        /// <summary>
        /// Site-menu entries are copied the same way as the top menu, without store filtering.
        /// </summary>
        public List<MenuCategory> GetSiteMenus()
        {
            var siteMenuList = Navigation.Instance.SiteMenu.ToList();
            List<MenuCategory> siteMenus = new List<MenuCategory>();
            foreach (var categoryGroup in siteMenuList)
            {
                var menuItem = new MenuCategory { Link = categoryGroup.LinkUrl, Name = categoryGroup.Display };
                siteMenus.Add(menuItem);
            }
            return siteMenus;
        }
    }
}
