/*
 * Tests StoreMenuController's menus, category items and deals for one store. Menus seeds the
 * franchise and the store and invalidates two cached menu entries, so that reads use the rows
 * inserted here. It then adds brand menus, the store's own menu rows and products priced at the
 * master store and at the store. The tests check the merged category list, items priced for the
 * store, a salad built on bases, the top and site menus, and which coupons become deals.
 */
using System;
using System.Linq;
using BRASALIX.Models;
using BriveVex.Controllers;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own store id.
        /// </summary>
        readonly Guid store = Guid.NewGuid();

        /// <summary>
        /// The brand's menus (plus another brand's and an inactive one), the store's own Subs link and
        /// its exclusion of Salads; wings in two sizes at the master store, a sub at the store.
        /// </summary>
        void Menus(TestDb db)
        {
            Seed.Franchise(db);
            Seed.Store(db, store, "2201", "Menu", 40.75, -74.0);
            new SqlDependancyCacheProvider("SQLCache", "NavigationMenu").Invalidate("NavigationMenu_BriveVex");
            new SqlDependancyCacheProvider("SQLCache", "StoreNavigationMenu").Invalidate("StoreNavigationMenu");
            // Ids 1 and 2 are the only TopMenu and SiteMenu rows. Row 5 belongs to another
            // application and row 6 is inactive, so neither may appear in the brand's main menu.
            db.Execute("INSERT INTO NavigationMenus (Id, ApplicationName, Name, MenuName, LinkUrl, DisplayOrder, IsActive) VALUES (1, 'BriveVex', 'Home', 'TopMenu', '/home', 1, 1), (2, 'BriveVex', 'About', 'SiteMenu', '/about', 1, 1),"
                + " (3, 'BriveVex', 'Wings', 'MainMenu', '/menu?name=Wings', 2, 1), (4, 'BriveVex', 'Salads', 'MainMenu', '/menu?name=Salads', 3, 1), (5, 'Other', 'Cakes', 'MainMenu', '/menu?name=Cakes', 4, 1), (6, 'BriveVex', 'Old', 'MainMenu', '/menu?name=Old', 5, 0)");
            // The first row is a Subs link of the store's own, with no NavigationMenuId. The
            // second points at menu 4 with Exclude = 1, which is what hides Salads for this store.
            db.Execute("INSERT INTO StoreNavigationMenus (storeId, NavigationMenuId, Exclude, ApplicationName, Name, MenuName, LinkUrl, DisplayOrder, IsActive) VALUES (@p0, NULL, NULL, 'BriveVex', 'Subs', 'MainMenu', '/menu?name=Subs', 1, 1), (@p0, 4, 1, 'BriveVex', 'Salads', 'MainMenu', '/menu?name=Salads', 3, 1)", store);
            // Tuple fields: store, PLU, name, size, category and price. Wings are placed at the
            // master store, and the sub at the store itself.
            foreach (var p in new[] { Tuple.Create(Seed.MasterStoreId, 201, "Hot Wings", "6pc", "Wings", 7.99), Tuple.Create(Seed.MasterStoreId, 202, "Hot Wings", "12pc", "Wings", 13.99), Tuple.Create(Seed.MasterStoreId, 203, "BBQ Wings", "6pc", "Wings", 8.49), Tuple.Create(store, 301, "Italian Sub", (string)null, "Subs", 9.25) })
            {
                // @p3 is the category (Item5) and @p4 the size (Item4). The name also fills
                // SubCategory, and online_sort takes the PLU.
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, SubCategory, Size, tags, online_sort) VALUES (@p0, @p1, '2026-01-01', '2026-01-01', 1, 1, @p2, @p3, @p2, @p4, 'Categories:' || @p3, @p1)", p.Item1, p.Item2, p.Item3, p.Item5, p.Item4);
                db.Execute("INSERT INTO ProductPrices (storeId, plu, active_on, created_on, active, priceLevel, price) VALUES (@p0, @p1, '2026-01-01', '2026-01-01', 1, 1, @p2)", p.Item1, p.Item2, p.Item6);
            }
        }

        [Fact]
        public void CategoryListJoinsTheBrandsAndTheStoresMainMenu()
        {
            using (var db = new TestDb())
            {
                Menus(db);
                var list = Json(db.Ready(new StoreMenuController(), Seed.UserInfo(storeId: store)).CategoryList())["List"];
                // Subs (order 1) comes before Wings (order 2). Salads is excluded by the store,
                // Cakes belongs to another application, and Old is inactive.
                Assert.Equal(new[] { "Subs", "Wings" }, list.Select(c => (string)c["Link"]));
            }
        }

        [Fact]
        public void ItemsAreTheCategorysProductsPricedAtTheStore()
        {
            using (var db = new TestDb())
            {
                Menus(db);
                var c = db.Ready(new StoreMenuController(), Seed.UserInfo(1, storeId: store));
                var items = Json(c.ItemByCategory("Wings"))["List"][0]["Items"];
                // Both Hot Wings rows become one item priced 7.99, from PLU 201, with the sizes
                // "6pc,12pc". BBQ Wings has only "6pc".
                Assert.Equal(new object[] { "Hot Wings", 7.99m, "6pc,12pc", "BBQ Wings", 8.49m, "6pc" }, items.SelectMany(i => new object[] { (string)i["Name"], (decimal)i["Price"], string.Join(",", i["SizeSelection"].Select(s => (string)s["Text"])) }));
                // There are no Salad products and the store excludes that link, so the list is
                // empty.
                Assert.Empty(Json(c.ItemByCategory("Salads"))["List"]);
            }
        }

        [Fact]
        public void SaladOfferedInBasesOnlyStartsOnItsFirstBase()
        {
            using (var db = new TestDb())
            {
                Menus(db);
                db.Execute("INSERT INTO StoreNavigationMenus (storeId, ApplicationName, Name, MenuName, LinkUrl, DisplayOrder, IsActive) VALUES (@p0, 'BriveVex', 'Salad Bar', 'MainMenu', '/menu?name=Salad', 4, 1)", store);
                // 401 is an 'S' product and 402 a 'P' product with SubCategory Greens and the SP
                // tag. The single resulting item carries 401's name with 402's PLU.
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, Category, prodType, SubCategory, tags) VALUES (@p0, 401, '2026-01-01', '2026-01-01', 1, 1, 'Chef Salad', 'Salad', 'S', NULL, 'Categories:Salad'), (@p0, 402, '2026-01-01', '2026-01-01', 1, 1, 'Salad', 'Salad', 'P', 'Greens', 'Categories:Salad,SP')", store);
                var item = Json(db.Ready(new StoreMenuController(), Seed.UserInfo(storeId: store)).ItemByCategory("Salad Bar"))["List"][0]["Items"].Single();
                Assert.Equal("Chef Salad 402", item["Name"] + " " + item["Plu"]);
            }
        }

        [Theory]
        [InlineData("topmenu", "/home")]
        [InlineData("sitemenu", "/about")]
        public void TopAndSiteMenusListTheirLinks(string menu, string link)
        {
            using (var db = new TestDb())
            {
                Menus(db);
                var c = db.Ready(new StoreMenuController(), Seed.UserInfo(storeId: store));
                // Each of these menus has exactly one active link for the brand.
                Assert.Equal(link, (string)Json(menu == "topmenu" ? c.TopMenus() : c.SiteMenus())["List"].Single()["Link"]);
            }
        }

        [Fact]
        public void DealsAreTheCouponsNamedByTheSectionsProducts()
        {
            using (var db = new TestDb())
            {
                Menus(db);
                db.Execute("INSERT INTO SmartCoupons (storeId, plu, active_on, created_on, promocode, coupon_start_date, coupon_end_date, available_online) VALUES (@p0, 9001, '2026-01-01', '2026-01-01', 'WG10', '2026-01-01', '2099-01-01', 1), (@p0, 9002, '2026-01-01', '2026-01-01', 'ZZ5', '2026-01-01', '2099-01-01', 1)", store);
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active, name, SubCategory, ImageUrl, tags) VALUES (@p0, 501, '2026-01-01', '2026-01-01', 1, 1, 'Wing Deal', 'WG Deals', '/wg.jpg', 'Categories:HotDeals')", store);
                var deals = Json(db.Ready(new StoreMenuController(), Seed.UserInfo(storeId: store)).Deals())["Deals"];
                // Only WG10 is returned, paired with the HotDeals product's image. ZZ5 gets no
                // deal.
                Assert.Equal(new[] { "WG10 /wg.jpg" }, deals.Select(d => d["Coupon"]["promocode"] + " " + d["ImageUrl"]));
            }
        }
    }
}
