/*
 * Web API endpoints that return menu categories, top and site menus, and deals for the customer's
 * store. Each menu endpoint first loads the store's navigation with GetStoreNavigation and then
 * builds its list with a MenuViewModel. It holds the lock on the shared Navigation.Instance across
 * both calls, so no other request taking that lock can load another store's navigation in between.
 * Results and exceptions are wrapped in Response.OnSuccess or Response.OnFailure inside an HTTP
 * 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using BriveVex.Controllers.Base;
using BriveVex.Models;
using BRASALIX.Models;
using BRASALIX.Utility;

namespace BriveVex.Controllers
{
    public class StoreMenuController : BaseApiController
    {
        #region Menu


        [Route("api/menu/categorylist")]
        [HttpGet]
        public IHttpActionResult CategoryList()
        {
            try
            {
                // CurrentStore is read without a null check here, so a request with no current
                // store ends in the failure response.
                Guid storeId = CurrentStore.id;
                List<MenuCategory> Categoryslist = new List<MenuCategory>();
                lock (Navigation.Instance)
                {
                    GetStoreNavigation(CurrentStore.id);
                    Categoryslist = new MenuViewModel().GetAllMenuCategoriesByStore(storeId);
                }
                object menuList = new
                {
                    List = Categoryslist
                };
                return Ok(Response.OnSuccess(menuList));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        [Route("api/menu/items/{category}")]
        [HttpGet]
        public IHttpActionResult ItemByCategory(string category)
        {
            try
            {
                // A '/' inside a category name would split the route segment, so '|' stands in for
                // it in the URL and is restored here. For example, Sides|Drinks becomes
                // Sides/Drinks.
                if(category.Contains("|"))
                {
                    category = category.Replace("|","/");
                }
                int OrderTypeId = CurrentUser.OrderTypeId; 
                Guid StoreId = CurrentStore.id; 
                List<MenuCategory> Categoryslist = new List<MenuCategory>();
                lock (Navigation.Instance)
                {
                    GetStoreNavigation(StoreId);
                    // Unlike the other menu calls, this view model receives the active products
                    // and the store id, and the category is filtered by the customer's order type.
                    Categoryslist = new MenuViewModel(ActiveProducts, StoreId.ToString()).GetCategory(category, OrderTypeId);
                }

                object menuList = new
                {
                    List = Categoryslist
                };
                return Ok(Response.OnSuccess(menuList));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }


        [Route("api/menu/topmenu")]
        [HttpGet]
        public IHttpActionResult TopMenus()
        {
            try
            {
                // With no current store, navigation is loaded for Guid.Empty instead of the
                // request failing.
                Guid StoreId = CurrentStore == null ? Guid.Empty : CurrentStore.id;
                List<MenuCategory> Categoryslist = new List<MenuCategory>();
                lock (Navigation.Instance)
                {
                    GetStoreNavigation(StoreId);
                    Categoryslist = new MenuViewModel().GetTopMenus();
                }
  
                object menuList = new
                {
                    List = Categoryslist
                };
                return Ok(Response.OnSuccess(menuList));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        [Route("api/menu/sitemenu")]
        [HttpGet]
        public IHttpActionResult SiteMenus()
        {
            try
            {
                Guid StoreId = CurrentStore == null ? Guid.Empty : CurrentStore.id;
                List<MenuCategory> Categoryslist = new List<MenuCategory>();
                lock (Navigation.Instance)
                {
                    GetStoreNavigation(StoreId);
                    Categoryslist = new MenuViewModel().GetSiteMenus();
                }

                object menuList = new
                {
                    List = Categoryslist
                };
                return Ok(Response.OnSuccess(menuList));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }


        [Route("api/menu/deals")]
        [HttpGet]
        public IHttpActionResult Deals(string NavMenu = "")
        {
            try
            {
                // Builds the HotDeals promo unless NavMenu names another menu. StoreDefault must
                // already be set, for example by SelectStoreById; when it is null, .Value throws
                // and the request returns a failure.
                PromoViewModel model = new PromoViewModel(CurrentUser.StoreDefault.Value,"HotDeals");
                if (!string.IsNullOrEmpty(NavMenu))
                {
                    model = new PromoViewModel(CurrentUser.StoreDefault.Value, NavMenu);
                }

                return Ok(Response.OnSuccess(model));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        

        #endregion
    }
}
