/*
 * Supplies API controllers with lazily built per-request context: the caller's profile, franchise,
 * default store, cart, active products, coupons, store navigation menus and cached resource text.
 * CurrentUser is the root: CurrentStore, Franchise, theCart and ActiveProducts all read it, and
 * Franchise is itself read while CurrentUser is being built. The userInfo field is shared by
 * CurrentUser and AccessToken, and the cached values live on this controller instance. Resource
 * dictionaries are cached in a MemoryCacheProvider under keys of the form title_id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;
using BriveVex.Models;
using Microsoft.AspNet.Identity;
using BRASALIX.Models;
using BRASALIX.Models.EntityModel;

namespace BriveVex.Controllers.Base
{
    public class BaseApiController : ApiController
    {
        private Navigation _instance;
        private UserProfile _currentUser;

        public HttpResponseModel Response
        {
            get
            {
                return new HttpResponseModel();
            }
        }

        protected UserProfile CurrentUser
            {
            get
            {
                // The profile is rebuilt when either the request user info or the cached profile
                // is missing, so a null userInfo left by AccessToken forces a rebuild on the next
                // read.
                if (userInfo == null || _currentUser == null)
                {
                    // Both userInfo and _currentUser must be assigned before Franchise is read
                    // below, because Franchise reads CurrentUser; with both fields set, that
                    // nested read returns this partly built profile instead of recursing.
                    userInfo = Common.GetUserInfoFromRequest(Request);
                    _currentUser = new UserProfile();
                    _currentUser.id = userInfo.UserId;
                    _currentUser.Email = userInfo.Email;
                    _currentUser.FirstName = userInfo.FirstName;
                    _currentUser.LastName = userInfo.LastName;
                    if (userInfo.PhoneDefault > 0)
                        _currentUser.PhoneDefault = userInfo.PhoneDefault;
                    if (userInfo.AddressDefault > 0)
                        _currentUser.AddressDefault = userInfo.AddressDefault;


                    // Phone, address and order type are copied only when positive, so zero or
                    // negative request values leave the UserProfile defaults in place.
                    if (userInfo.OrderTypeId > 0)
                        _currentUser.OrderTypeId = userInfo.OrderTypeId;
                    _currentUser.StoreDefault = userInfo.StoreId;
                    _currentUser.FranchiseId = userInfo.Franchise;
                    // This resolves the franchise from the request's Franchise id and, as a side
                    // effect, sets AppSettings.MasterStoreID.
                    var theFranchise = Franchise;

                    if (User.Identity.IsAuthenticated)
                    {
                        var custId = Guid.Parse(User.Identity.GetUserId());
                        // An authenticated identity named "Guest" keeps the profile built from the
                        // request; any other authenticated identity is replaced by the stored
                        // profile whose key is the identity id parsed as a Guid.
                        if (User.Identity.GetUserName() != "Guest")
                        {
                            _currentUser = Uow.Instance.RepoOf<UserProfile>().GetById(custId);
                            // A stored profile from another franchise is moved to the request's
                            // franchise and loses its default store. For example, a profile saved
                            // under franchise A but calling through franchise B ends with
                            // FranchiseId B and no StoreDefault.
                            if (_currentUser.FranchiseId != theFranchise.id)
                            {
                                _currentUser.StoreDefault = null;
                                _currentUser.FranchiseId = theFranchise.id;
                            }
                        }
                    }

                    //the franchise's id id generated in database
                    //make sure the _currentUser is saved to right franchise
                    if (_currentUser.FranchiseId != Franchise.id)
                    {
                        _currentUser.StoreDefault = null;
                    }

                    if (_currentUser.FranchiseId != Franchise.id)
                    {
                        _currentUser.StoreDefault = null;
                    }


                    if (_currentUser.FranchiseId != Franchise.id)
                    {
                        _currentUser.StoreDefault = null;
                    }


                }
                // Later reads on this controller return this same object until the fields are
                // cleared.
                return _currentUser;
            }
        }

        /// <summary>
        /// Shares the userInfo field with CurrentUser, so reading the token also replaces the user
        /// info that CurrentUser checks.
        /// </summary>
        protected string AccessToken
        {
            get
            {
                // The user info is re-read from the request on every call. A missing user info or
                // a missing or empty token gives string.Empty, never null.
                userInfo = Common.GetUserInfoFromRequest(Request);
                if (userInfo != null && !string.IsNullOrEmpty(userInfo.Token))
                    return userInfo.Token;
                return string.Empty;
            }
        }

        protected Store CurrentStore
        {
            get
            {
                // A default store of null or Guid.Empty gives null. This includes the case where
                // CurrentUser cleared StoreDefault after a franchise mismatch, so callers must
                // handle a null store.
                if (CurrentUser.StoreDefault.HasValue && CurrentUser.StoreDefault != Guid.Empty)
                    return Uow.Instance.RepoOf<Store>().GetById((Guid)CurrentUser.StoreDefault);

                return null;
            }
        }

        protected Franchise Franchise
        {
            get
            {
                // While CurrentUser is still being built, this id is the one taken from the
                // request user info.
                var id = CurrentUser.FranchiseId;
                var franchise = Uow.Instance.RepoOf<Franchise>().GetById(id);
                if (franchise == null)
                {
                    franchise = Uow.Instance.RepoOf<Franchise>().GetById(id);
                }

                if (franchise != null)
                {
                    // This writes MasterStoreID into the request's setting on every read. It
                    // throws if the franchise has no MasterStoreId.
                    AppSettings.MasterStoreID = franchise.MasterStoreId.Value;
                }

                return franchise;
            }
        }



        /// <summary>
        /// AppSettings.AllowedStoreOnMap is read as comma-separated store numbers. For example,
        /// "101,205" runs two lookups by StoreNumber and returns the ids that are found. Pieces are
        /// compared exactly as they appear, without trimming, and an empty setting gives an empty
        /// list.
        /// </summary>
        public List<Guid> GetAllowStoreOnMapIds()
        {
            var storesOnMap = new List<Guid>();



            if (!string.IsNullOrEmpty(AppSettings.AllowedStoreOnMap))
            {
                var storeStr = AppSettings.AllowedStoreOnMap.Split(',');
                foreach (var store in storeStr)
                {
                    var allowStore = Uow.Instance.RepoOf<Store>().Get(s => s.StoreNumber == store, null, "").FirstOrDefault();
                    if (allowStore != null)
                    {
                        storesOnMap.Add(allowStore.id);
                    }
                }
            }



            return storesOnMap;
        }

        /// <summary>
        /// Rebuilds the shared Navigation singleton for the given store, one request at a time. A
        /// null store returns the instance unchanged. Any exception is only traced, so the caller
        /// may get partly filled menus.
        /// </summary>
        protected Navigation GetStoreNavigation(Guid? store)
        {
            // The lock is taken on the singleton object itself. ClearNavigationMenu replaces only
            // its lists, so every caller keeps locking on the same object.
            lock (Navigation.Instance)
            try
            {
                _instance = Navigation.Instance;

                if (store != null)
                {
                    // The menu lists are emptied before they are refilled, so repeated calls for a
                    // store do not stack duplicate entries.
                    ClearNavigationMenu();

                    // The "Telmevik" brand reads menu rows stored under the application name
                    // "BRASALIX". Every other brand uses its own name.
                    var subMenus = Uow.Instance.RepoOf<NavigationMenu>().GetAll().Where(
                            s => s.ApplicationName.Equals(AppSettings.BrandName == "Telmevik" ? "BRASALIX" : AppSettings.BrandName, StringComparison.OrdinalIgnoreCase) && s.IsActive).OrderBy(m => m.DisplayOrder).ToList();
                    // These rows are the store's own additions, overrides and exclusions. Unlike
                    // the base rows, they are not sorted here.
                    var storeMenus = Uow.Instance.RepoOf<StoreNavigationMenu>().GetAll()
                        .Where(s => s.storeId == store && s.IsActive && s.ApplicationName.Equals(AppSettings.BrandName == "Telmevik" ? "BRASALIX" : AppSettings.BrandName, StringComparison.OrdinalIgnoreCase)).ToList();

                    // Union compares anonymous-type values across every projected property, so a
                    // store row that matches a base row in all fields collapses into one entry.
                    // Store rows with no NavigationMenuId get Id 0.
                    var menus =
                        subMenus.Select(
                            x =>
                                new
                                {
                                    Id = x.Id,
                                    Roles = x.Roles,
                                    CssName = x.CssName,
                                    Area = x.Area,
                                    ImageUrl = x.ImageUrl,
                                    LinkUrl = x.LinkUrl,
                                    MenuName = x.MenuName,
                                    ControllerName = x.ControllerName,
                                    ActionName = x.ActionName,
                                    Name = x.Name,
                                    DisplayOrder = x.DisplayOrder,
                                    ShowImages = x.ShowImages
                                }).Union(
                                storeMenus.Select(x => new
                                {
                                    Id = x.NavigationMenuId.HasValue ? x.NavigationMenuId.Value : 0,
                                    Roles = x.Roles,
                                    CssName = x.CssName,
                                    Area = x.Area,
                                    ImageUrl = x.ImageUrl,
                                    LinkUrl = x.LinkUrl,
                                    MenuName = x.MenuName,
                                    ControllerName = x.ControllerName,
                                    ActionName = x.ActionName,
                                    Name = x.Name,
                                    DisplayOrder = x.DisplayOrder,
                                    ShowImages = x.ShowImages
                                }));
                    var result = menus.ToList();
                    foreach (var item in storeMenus)
                    {
                        // An excluded store row that links to a base menu removes every entry
                        // carrying that Id, which covers both the base row and the store's own
                        // copy.
                        if (item.Exclude.HasValue)
                        {
                            if (item.Exclude.Value)
                            {
                                if (item.NavigationMenuId != null)
                                {
                                    result.RemoveAll(s => s.Id == item.NavigationMenuId.Value);
                                }

                            }
                        }

                        // For a linked store row that is not excluded, the first entry with that
                        // Id is removed. Base rows come first in the union, so a base row 7 and a
                        // store row with NavigationMenuId 7 leave only the store version. A store
                        // row with a null NavigationMenuId matches nothing.
                        var seleted =
                            result.Where(
                                    m =>
                                        m.Id == item.NavigationMenuId && m.Id == item.NavigationMenuId)
                                .FirstOrDefault();
                        if (seleted != null)
                        {
                            result.Remove(seleted);
                        }
                    }

                    // Sorting after the merge places store rows among the base rows by
                    // DisplayOrder.
                    result = result.OrderBy(o => o.DisplayOrder).ToList();

                    // Entries are split by MenuName into the three lists; rows with any other
                    // MenuName are dropped. A null ShowImages is passed on as true.
                    var TopMenus = result.Where(m => m.MenuName == "TopMenu");
                    foreach (var item in TopMenus)
                    {


                        _instance.TopMenu.Add(new MenuItem(item.Name, item.LinkUrl, item.CssName, item.ImageUrl, item.Roles, null, 0, null, store.Value, item.ShowImages ?? true));
                    }
                    var MainMenus = result.Where(m => m.MenuName == "MainMenu");
                    foreach (var item in MainMenus)
                    {
                        _instance.MainMenu.Add(new MenuItem(item.Name, item.LinkUrl, item.CssName, item.ImageUrl, item.Roles, null, 0, null, store.Value, item.ShowImages ?? true));
                    }
                    var SiteMenus = result.Where(m => m.MenuName == "SiteMenu");

                    foreach (var item in SiteMenus)
                    {
                        _instance.SiteMenu.Add(new MenuItem(item.Name, item.LinkUrl, item.CssName, item.ImageUrl, item.Roles, null, 0, null, store.Value, item.ShowImages ?? true));
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message + Environment.NewLine + e.StackTrace);
            }

            return _instance;
        }

        /// <summary>
        /// Only lists that are non-empty are replaced with new empty lists; null and already empty
        /// lists are left as they are.
        /// </summary>
        private void ClearNavigationMenu()
        {
            if (Navigation.Instance.TopMenu != null && Navigation.Instance.TopMenu.Count() > 0)
            {
                Navigation.Instance.TopMenu = new List<IMenuItem>();
            }


            if (Navigation.Instance.MainMenu != null && Navigation.Instance.MainMenu.Count() > 0)
            {
                Navigation.Instance.MainMenu = new List<IMenuItem>();
            }

            if (Navigation.Instance.SiteMenu != null && Navigation.Instance.SiteMenu.Count() > 0)
            {
                Navigation.Instance.SiteMenu = new List<IMenuItem>();
            }
        }
        private ShoppingCart _cart;
        /// <summary>
        /// The cart is fetched once for CurrentUser and then reused on this controller instance.
        /// </summary>
        protected ShoppingCart theCart
        {
            get
            {
                if (_cart == null)
                    _cart = ShoppingCart.GetCart(CurrentUser);
                return _cart;
            }
        }


        private IList<Product> _activeProducts;
        /// <summary>
        /// The store is fetched on every read, but the product list is built once. It keeps
        /// online_active products ordered by plu, then drops each plu listed as unavailable for the
        /// store.
        /// </summary>
        protected IQueryable<Product> ActiveProducts
        {
            get
            {
                var store = Uow.Instance.RepoOf<Store>().GetById(CurrentStore.id);
                if (_activeProducts == null)
                {
                    _activeProducts = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStore(store, true, true)
                    .Where(p => p.online_active == true)
                    .OrderBy(p => p.plu)
                    .ToList();

                    foreach (var up in Uow.Instance.Repo<IProductDataRepository<ProductUnavailable>>().GetByStore(store, true, true))
                    {
                        // An unavailable plu with no active match removes nothing, while two
                        // active products sharing a plu make SingleOrDefault throw.
                        _activeProducts.Remove(_activeProducts.SingleOrDefault(p => p.plu == up.plu));
                    }
                }

                return _activeProducts.AsQueryable();
            }
        }


        protected IEnumerable<SmartCoupon> ActiveCoupons
        {
            get
            {
                // The query runs again on every read and keeps only coupons that have a non-empty
                // promocode.
                return Uow.Instance.Repo<IStoreDataRepository<SmartCoupon>>().GetByStore(CurrentStore, true, true).Where(p => !string.IsNullOrEmpty(p.promocode)).ToList();
            }
        }


        /// <summary>
        /// Written by both CurrentUser and AccessToken.
        /// </summary>
        private UserInfo userInfo;

        /// <summary>
        /// The parameter named User hides the controller's User property. The update and commit
        /// happen only when the access token validates and a stored profile is found for it;
        /// otherwise the call does nothing.
        /// </summary>
        protected void SaveIfAuthUser(UserProfile User)
        {
            //Only Save user settins(firstname,lastname, phonedefault, addressdefault...) to databse when user is Auth user
            var LoginedUserId = TokenManager.ValidateToken(AccessToken);
            if (LoginedUserId != null)
            {
                //if not false token, check if it is saved in db
                var user = Common.GetUserProfileByToken(AccessToken);
                if (user != null)
                {
                    Uow.Instance.RepoOf<UserProfile>().Update(User, false);
                    Uow.Instance.Commit();
                }
            }

        }

        /// <summary>
        /// This dictionary is not cached. Dictionary.Add throws if two settings of the franchise
        /// share a SettingKey.
        /// </summary>
        protected Dictionary<string, string> LoadAppSettingDictionary(Guid Franchise)
        {

            Dictionary<string, string> resource = new Dictionary<string, string>();

            List<FranchiseSetting> lstResource = Uow.Instance.RepoOf<FranchiseSetting>().GetAll().
                Where(a => a.FranchiseId == Franchise).ToList();

            if (lstResource != null)
            {
                foreach (FranchiseSetting setting in lstResource)
                {

                    //appSetting doesn't have category, so just use column name "SettingKey" as Key
                    resource.Add(setting.SettingKey, setting.SettingValue);

                }
            }



            return resource;
        }

        /// <summary>
        /// The store's OnlineCreditProcessorId selects the resource title: 1 gives
        /// MercuryServiceErrorMessage, 6 gives HeartlandServiceErrorMessage and 8 gives
        /// ClearentServiceErrorMessage. Any other id, including 0 for a missing store or unset
        /// processor, gives HostedPaymentErrorMessage.
        /// </summary>
        internal Dictionary<string, StringDictionary> LoadPaymentResources(Guid StoreId)
        {
            Dictionary<string, StringDictionary> resource = new Dictionary<string, StringDictionary>();

            int? onlineCreditprocessorId = 0;
            var store = Uow.Instance.RepoOf<Store>().GetById(StoreId);
            if (store != null)
                onlineCreditprocessorId = store.OnlineCreditProcessorId.GetValueOrDefault();

            if (onlineCreditprocessorId == 1)
            {
                resource = LoadResources((int)onlineCreditprocessorId, "MercuryServiceErrorMessage");
            }
            else if (onlineCreditprocessorId == 6)
            {
                resource = LoadResources((int)onlineCreditprocessorId, "HeartlandServiceErrorMessage");
            }
            else if (onlineCreditprocessorId == 8)
            {
                resource = LoadResources((int)onlineCreditprocessorId, "ClearentServiceErrorMessage");
            }
            else
            {
                resource = LoadResources((int)onlineCreditprocessorId, "HostedPaymentErrorMessage");

            }

            return resource;
        }

        /// <summary>
        /// Get app resoruces from 
        /// try to get resource from cache firstly
        /// then try to get resource from database, 
        /// </summary>
        /// <returns></returns>
        internal Dictionary<string, StringDictionary> LoadResources(Guid FranchiseId)
        {
            string ResourceTitle = "Resource";
            Dictionary<string, StringDictionary> resource = new Dictionary<string, StringDictionary>();
            var cache = new MemoryCacheProvider();
            // For example, the key is "Resource_" followed by the franchise Guid. On a hit, the
            // cached dictionary is returned as is.
            var key = ResourceTitle + "_" + FranchiseId.ToString();
            resource = cache.Get(key) as Dictionary<string, StringDictionary>;

            if (resource != null)
                return resource;
            resource = new Dictionary<string, StringDictionary>();
            //if settings doen't exsist in cache, then try to get them from database
            List<FranchiseResource> lstResource = Uow.Instance.RepoOf<FranchiseResource>().GetAll().
                Where(s => s.FranchiseId == FranchiseId).AsNoTracking().ToList();

            if (lstResource != null)
            {
                // All rows go into one StringDictionary filed under "Resource". StringDictionary
                // keys are case-insensitive, so two keys that differ only in case make Add throw.
                StringDictionary stringDictionary = new StringDictionary();
                lstResource.ForEach(s =>
                {
                    stringDictionary.Add(s.ResourceKey, s.ResourceValue);
                });


                resource.Add(ResourceTitle, stringDictionary);
                // The result is cached even when the franchise has no rows, so an empty dictionary
                // stays cached until the entry expires.
                cache.Set(key, resource, 60, true);
            }



            return resource;
        }


        /// <summary>
        /// Load service error message for different credit processor
        /// </summary>
        /// <param name="PaymentProcessorId"></param>
        /// <param name="ResourceTitle"></param>
        /// <returns></returns>
        internal Dictionary<string, StringDictionary> LoadResources(int PaymentProcessorId, string ResourceTitle)
        {

            Dictionary<string, StringDictionary> resource = new Dictionary<string, StringDictionary>();
            var cache = new MemoryCacheProvider();
            // For example, processor 6 with HeartlandServiceErrorMessage uses the key
            // "HeartlandServiceErrorMessage_6". Rows are then filed under that same title, and
            // duplicate keys throw just as in the Guid overload.
            var key = ResourceTitle + "_" + PaymentProcessorId.ToString();
            resource = cache.Get(key) as Dictionary<string, StringDictionary>;

            if (resource != null)
                return resource;
            resource = new Dictionary<string, StringDictionary>();


            List<PaymentProcessorResource> lstResource = Uow.Instance.RepoOf<PaymentProcessorResource>().GetAll().
                Where(s => s.PaymentProcessorId == PaymentProcessorId).AsNoTracking().ToList();

            if (lstResource != null)
            {
                StringDictionary stringDictionary = new StringDictionary();
                lstResource.ForEach(s =>
                {
                    stringDictionary.Add(s.ResourceKey, s.ResourceValue);
                });


                resource.Add(ResourceTitle, stringDictionary);
                cache.Set(key, resource, 60, true);
            }


            return resource;
        }
    }
}
