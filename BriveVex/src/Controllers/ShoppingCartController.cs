/*
 * Serves the shopping-cart Web API under api/ShoppingCart. Its actions read and change the cart,
 * redeem and remove coupons, set the table number and pick a service date and time, and look up
 * coupons, campaigns and coupon history. Every cart action works on the theCart object supplied by
 * the base controller and always answers HTTP 200, so callers must read success, failure or
 * not-found from the Response payload. Redeem is the main path: it resolves a code, expands child
 * coupons through getCoupons and SetChildCoupons, validates and attaches each coupon, and then
 * adds default items for auto-order children through AddChildCouponAndItem. ServiceTime and
 * buildList build date and time pick lists through getTimeList, which checks store hours, blocked
 * slots and the order cap in IsMaxOrderExceed.
 */
using BriveVex.Models;
using BRASALIX.Models;
using BRASALIX.Models.EntityModel.EmailMarketing;
using BRASALIX.Utility;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;
using SelectList = System.Web.Mvc.SelectList;
using BriveVex.Controllers.Base;
using BRASALIX.Models.EntityModel;
using System.ComponentModel.DataAnnotations;
using BriveVex;
using System.Web.Http.ModelBinding;
using Web.Utility;

namespace BriveVex.Controllers
{
    /// <summary>
    /// Cart endpoints. Validation problems are gathered in ModelState and copied into
    /// theCart.Error, so a request can succeed at the HTTP and Response level and still carry an
    /// error text.
    /// </summary>
    public class ShoppingCartController : BaseApiController
    {
        /// <summary>
        /// Returns the current cart as it stands. Nothing is recalculated or saved here.
        /// </summary>
        [Route("api/ShoppingCart")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            // An exception is turned into a failure payload that carries only the exception
            // message.
            try
            {
                return Ok(Response.OnSuccess(theCart));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Adds one item built from basePlu and id to the cart. When dealId is positive, the item
        /// also replaces the current deal's order item that has the same DealItemId.
        /// </summary>
        [Route("api/ShoppingCart/Add")]
        [HttpPost]
        public IHttpActionResult AddSpecialty(int id, int basePlu, string modifier = "",
            string returnUrl = "", int dealId = 0, int dealItemId = 0, string category = "", int Qty = 1)
        {
            try
            {

                // The first constructor argument is the part before the dash in a "crust-plu"
                // entry. For example, TryApplyPromoCode turns "12-345" into basePlu 12 and id 345,
                // so the call becomes CartItem(12, 345).
                var cartItem = new CartItem(basePlu, id)
                {
                    Modifier = modifier
                };
                // Qty defaults to 1 when the caller leaves it out.
                cartItem.Qty = Qty;
                if(dealId > 0)
                {
                        // The item gets the cart's store before it is placed in the deal, so it
                        // carries that store even when it sits only in the deal list.
                        cartItem.SetStore(theCart.Store.id);
                        var currentDeal = theCart.CurrentDeal;
                        if(currentDeal != null)
                        {
                           // Finds the deal slot this item fills by its DealItemId.
                           var dealItem= currentDeal.OrderItems.Where(x=>x.DealItemId == dealItemId).FirstOrDefault();
                            cartItem.DealItemId = dealItemId;

                            // The index is taken before the insert. Inserting at that index pushes
                            // the old item one place down, and Remove then drops it by reference.
                            // The new item ends up in the old item's exact position.
                            var index = currentDeal.OrderItems.IndexOf(dealItem);
                            currentDeal.OrderItems.Insert(index, cartItem);
                            currentDeal.OrderItems.Remove(dealItem);

                        }
                }
                // The item is added to the cart whether or not it went into a deal slot.
                theCart.AddToCart(cartItem);
                return Ok(Response.OnSuccess(theCart));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }


        /// <summary>
        /// Builds the upsell model for the signed-in user's default store. The checks run in a
        /// fixed order: store id, store record, then franchise.
        /// </summary>
        [Route("api/ShoppingCart/UpSell")]
        [HttpGet]
        public IHttpActionResult UpSell()
        {
            try
            {
                // StoreDefault is nullable, as the .Value calls elsewhere show. A missing value
                // turns into an empty string here, which the next check catches.
                var storeId = CurrentUser.StoreDefault.ToString();
                if (storeId == "")
                {
                    return Ok(Response.OnNotFound("Store missing in header."));
                }
                // A store id that is present but unknown gives a not-found answer and not an
                // exception.
                var store = Uow.Instance.RepoOf<Store>().GetById(storeId);
                if (store == null)
                {
                    return Ok(Response.OnNotFound("Store no found."));
                }
                var franchiseId = CurrentUser.FranchiseId.ToString();
                if (franchiseId == "")
                {
                    return Ok(Response.OnNotFound("Brand missing in header."));
                }

                // The model is built from the store, the user and the active product list.
                var model = new UpSellViewModel(store, CurrentUser, ActiveProducts);
                return Ok(Response.OnSuccess(model));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        /// <summary>
        /// Removes the cart line that has this Guid. Although it changes the cart, it is exposed as
        /// a GET.
        /// </summary>
        [Route("api/ShoppingCart/Remove/Item")]
        [HttpGet]

        public IHttpActionResult Remove(Guid id)
        {
            try
            {
                // The cart comes back to the caller after the removal.
                theCart.RemoveFromCart(id);
                return Ok(Response.OnSuccess(theCart));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }


        }



        /// <summary>
        /// Applies a promo code to the cart. PromoCode can be one code, a single-use code, or
        /// several codes joined by "|". A positive DealId takes the coupons from the current deal
        /// and ignores the parsed list.
        /// </summary>
        [Route("api/ShoppingCart/Redeem")]
        [HttpGet]
        public IHttpActionResult Redeem(string PromoCode, int skipdealbuilder = 0, bool isRequestfromorderhistory = false, int DealId = 0)
        {
            try
            {
                // A missing code becomes an empty string, and the code is upper-cased so that
                // later comparisons ignore case.
                if (PromoCode == null)
                {
                    PromoCode = "";
                }
                PromoCode = PromoCode.ToUpper();
                var item = ActiveProducts.FirstOrDefault(x => x.Categories.Contains(ProductCategory.Specialty.ToString()));
                var cartitem = theCart.Items.Where(x => x.Category.Contains(ProductCategory.Specialty.ToString())).FirstOrDefault();
                // coupons holds the resolved coupon followed by all its active descendants.
                // ChildCoupons queues auto-order children whose items are added after the loop.
                List<SmartCoupon> coupons = new List<SmartCoupon>();
                // hasParentCoupon and currntCouponId track the parent coupon that child coupons
                // attach to while the loop runs.
                bool hasParentCoupon = false;
                List<Coupon> ChildCoupons = new List<Coupon>();
                Guid currntCouponId = Guid.Empty;
                string parentPromocode = string.Empty;
                string SCparentId = string.Empty;
                // singleuseCouponId is stamped onto the first Coupon built and then cleared, so
                // only one coupon carries the single-use code.
                string singleuseCouponId = string.Empty;
                // && binds tighter than ||. The block runs when a non-empty code is given and the
                // cart has an order type, or whenever DealId is positive, even with no code.
                if (!string.IsNullOrEmpty(PromoCode) && theCart.OrderType != null || DealId > 0)
                {
                    var couponItem = new List<Coupon>();
                    string couponPromocode = string.Empty;
                    // A single code is resolved and expanded into its descendants. A "|" list is
                    // used as given, without expansion.
                    if (!PromoCode.Contains("|"))
                    {
                        couponPromocode = PromoCode;
                        // Searches the active coupons with a case-insensitive match on the promo
                        // code.
                        var coupon = ActiveCoupons.ToList().Where(s => s.promocode.ToUpper().Equals(PromoCode.ToUpper())).FirstOrDefault();
                        if(coupon == null)
                        {
                            // If no coupon matches, the code is tried as an unredeemed one-time
                            // code for the cart's store. A hit swaps PromoCode for the underlying
                            // coupon code, so the view model and the "|" checks below see that
                            // code.
                            var singleUseCode = Uow.Instance.RepoOf<BRASALIX.Models.EntityModel.OneTimeUsePromoCode>().Get(a => a.SingleUseCode.Equals(PromoCode) && a.StoreId == theCart.Store.id && a.IsRedeem == false).FirstOrDefault();
                            if(singleUseCode != null)
                            {
                                coupon = ActiveCoupons.ToList().Where(s => s.promocode.ToUpper().Equals(singleUseCode.PromoCode.ToUpper())).FirstOrDefault();
                                PromoCode = singleUseCode.PromoCode;
                                couponPromocode = singleUseCode.PromoCode;
                                singleuseCouponId = singleUseCode.SingleUseCode.ToUpper();
                            }
                        }
                        if (coupon != null)
                        {
                            // The parent goes first and its descendants follow level by level.
                            // Later steps rely on this order, because children are accepted only
                            // after a parent has been attached.
                            coupons.Add(coupon);
                            getCoupons(coupon.id, coupons);
                        }

                        // Builds the "|" string, starting from the typed code. Because the test is
                        // a substring test, a coupon whose code already appears inside the string
                        // is not added again. For example, "PIZZA" with children "PIZZA1" and
                        // "WING2" gives "PIZZA|PIZZA1|WING2".
                        foreach (var SCparent in coupons)
                        {
                            if (string.IsNullOrEmpty(couponPromocode))
                            {
                                couponPromocode = SCparent.promocode.ToUpper();
                            }
                            else if (!couponPromocode.Contains(SCparent.promocode))
                            {
                                couponPromocode = couponPromocode + "|" + SCparent.promocode.ToUpper();
                            }
                        }
                    }
                    else
                    {
                        couponPromocode = PromoCode;
                    }


                    // Each entry of this list becomes one Coupon object in the non-deal branch.
                    var couponPromocodeList = couponPromocode.Split('|').ToList();
                    if (!String.IsNullOrEmpty(SCparentId) && SCparentId == "yes")
                    {
                        for (int i = 1; i <= couponPromocodeList.Count; i++)
                        {
                            couponPromocodeList.RemoveAt(i);
                        }
                    }


                    // In deal mode, one Coupon is built for each of the current deal's
                    // SmartCoupons, with the code upper-cased. If the cart has no current deal,
                    // reading SmartCoupons throws, and the catch returns a failure.
                    if (DealId > 0)
                    {
                        var deal = theCart.CurrentDeal;
                        foreach (var dealCoupon in deal.SmartCoupons)
                        {
                            var coupon = new Coupon() { PromoCode = dealCoupon.promocode.ToUpper() };
                            if (!string.IsNullOrEmpty(singleuseCouponId))
                            {
                                coupon.SingleUseCode = singleuseCouponId;
                                singleuseCouponId = string.Empty;
                            }
                            // StoreDefault.Value throws when the user has no default store, which
                            // also ends in the failure payload.
                            coupon.SetStore(CurrentUser.StoreDefault.Value, true, CurrentUser.OrderTypeId, theCart.ZoneTaxRates);
                            couponItem.Add(coupon);

                        }
                    }
                    else
                    {
                        foreach (var promo in couponPromocodeList)
                        {
                            var coupon = new Coupon() { PromoCode = promo };
                            if (!string.IsNullOrEmpty(singleuseCouponId))
                            {
                                coupon.SingleUseCode = singleuseCouponId;
                                singleuseCouponId = string.Empty;
                            }
                            coupon.SetStore(CurrentUser.StoreDefault.Value, true, CurrentUser.OrderTypeId, theCart.ZoneTaxRates);
                            couponItem.Add(coupon);
                        }
                    }
                    // The user agent decides whether the request counts as coming from the app.
                    // Only agents that contain Android, iPhone or iPad pass the mobile-only check.
                    var userAgent = Request.Headers.UserAgent.ToString();
                    foreach (var coupon in couponItem)
                    {

                        bool paamUser = Uow.Instance.RepoOf<Store>().GetById(CurrentUser.StoreDefault.Value).Payment_Password == "paam" ? true : false;
                        if (!paamUser)
                            paamUser = Uow.Instance.RepoOf<Store>().GetById(CurrentUser.StoreDefault.Value).Payment_Password == "paams" ? true : false;
                        // A coupon with no SC is recorded as not found, but the loop does not skip
                        // it. It still reaches the validator below.
                        if (coupon.SC == null)
                        {
                            ModelState.AddModelError("PromoCode", ResourceManager.Instance["Resource"]["CouponNotFound"]);
                        }
                        if (!userAgent.Contains("Android") && !userAgent.Contains("iPhone") && !userAgent.Contains("iPad"))
                        {
                            // A mobile-only coupon requested from any other client is rejected and
                            // skipped.
                            if (coupon.SC?.IsMobileUseOnly == true)
                            {
                                ModelState.AddModelError("PromoCode", ResourceManager.Instance["Resource"]["ValidOnlyOnApp"]);
                                continue;
                            }
                        }

                        if (coupon.SC != null)
                        {
                            // Coupons limited to one per customer need a signed-in caller, which
                            // the code detects as a non-empty AccessToken.
                            if (coupon.SC.limit_one_per_customer == true && string.IsNullOrEmpty(AccessToken))
                            {
                                ModelState.AddModelError("PromoCode", ResourceManager.Instance["Resource"]["CouponOnlyGoodForSignedInCustomer"]);
                                continue;
                            }
                        }
                        // The first validation failure ends the whole request. Its message goes
                        // into theCart.Error and the cart is returned without ReEvaluateCoupon or
                        // Save. Coupons added earlier in this loop stay on the in-memory cart.
                        var couponValidate = CouponValidator.CouponValidate(theCart, coupon, CurrentStore.MaxCoupons);

                        if (couponValidate != null)
                        {
                            theCart.Error = couponValidate.ErrorMessage;

                            return Ok(Response.OnSuccess(theCart));
                        }

                        // This branch handles a code that expanded into more than one coupon,
                        // while parentPromocode is still empty.
                        if (coupons.Count > 1 && string.IsNullOrEmpty(parentPromocode))
                        {
                            // Coupons whose coupon_type_id is not 11 are attached as the parent.
                            // After the first one is attached and its Id can be found in
                            // theCart.Coupons, later non-11 coupons in this branch are not added.
                            if (coupon.SC.coupon_type_id != 11)
                            {
                                if (theCart.Coupons.Find(c => c.Id == currntCouponId) == null)
                                {
                                    theCart.AddCoupon(coupon);

                                    // A parent with no hints enables hasParentCoupon. Type-11
                                    // children that come after it in the list can then attach.
                                    if (coupon.Hints.Count == 0)
                                    {
                                        hasParentCoupon = true;

                                    }
                                    currntCouponId = coupon.Id;
                                }


                            }
                            // Only type-11 children with AutoOrder set are attached here, under
                            // the current parent id. They are also queued so their default items
                            // can be added after the loop.
                            if (coupon.SC.coupon_type_id == 11 & hasParentCoupon)
                            {
                                if (coupon.SC.AutoOrder == true)
                                {
                                    theCart.AddCoupon(coupon, currntCouponId);
                                    ChildCoupons.Add(coupon);

                                    theCart.CurrentCouponId = currntCouponId;

                                }
                            }
                        }
                        else
                        {
                            // This covers a single coupon or an explicit "|" list. Each coupon is
                            // attached under currntCouponId, which is Guid.Empty until a parent
                            // has been chosen.
                            theCart.AddCoupon(coupon, currntCouponId);

                            // A top-level coupon that has no hints, is neither type 11 nor 7, and
                            // has no ParentCouponId becomes the cart's current coupon. The coupons
                            // that follow attach to it.
                            if (coupon.Hints.Count == 0 && coupon.SC.coupon_type_id != 11 && coupon.SC.coupon_type_id != 7)
                            {
                                if (coupon.SC.ParentCouponId == null)
                                {
                                    theCart.CurrentCouponId = coupon.Id;
                                    currntCouponId = theCart.CurrentCouponId;
                                    continue;
                                }

                            }
                            // For "|" input, the current coupon is reset to the last top-level
                            // coupon now in the cart, using the same type and parent filter as
                            // above. If there is none, the existing CurrentCouponId is kept.
                            if (PromoCode.Contains("|"))
                            {
                                var current = theCart.Coupons.FindAll(c => c.SC.coupon_type_id != 11 && c.SC.coupon_type_id != 7 && c.SC.ParentCouponId == null).ToList().Count > 0 ? theCart.Coupons.FindAll(c => c.SC.coupon_type_id != 11 && c.SC.coupon_type_id != 7 && c.SC.ParentCouponId == null).ToList().Last() : null;
                                if (current != null)
                                {
                                    theCart.CurrentCouponId = current.Id;
                                }
                                currntCouponId = theCart.CurrentCouponId;
                            }




                        }

                    }
                }

                // Default items for the queued auto-order children are added only after every
                // coupon has been attached. The checks from the loop are repeated here.
                if (ChildCoupons.Count > 0)
                {
                    foreach (var childCoupon in ChildCoupons)
                    {
                        if (childCoupon.SC != null)
                        {
                            if (coupons.Count > 1 && hasParentCoupon && string.IsNullOrEmpty(parentPromocode))
                            {
                                if (childCoupon.SC.coupon_type_id == 11)
                                {
                                    if (childCoupon.SC.AutoOrder == true)
                                    {
                                        AddChildCouponAndItem(childCoupon);
                                    }
                                }

                            }
                        }
                    }
                }
                // Coupons are re-evaluated against the final cart contents before the cart is
                // saved.
                theCart.ReEvaluateCoupon(null, 0);
                theCart.Save();
                CartViewModel model = new CartViewModel(theCart, PromoCode);

                // In deal mode, each cart coupon is matched to a deal coupon by an exact,
                // case-sensitive code comparison. The cart coupon's Id is then written onto the
                // deal's order items that belong to that deal coupon.
                if (DealId > 0)
                {
                    var currentDeal = theCart.CurrentDeal;
                    if (currentDeal != null)
                    {
                        foreach (var coupon in theCart.Coupons)
                        {
                            var dealCoupon = currentDeal.SmartCoupons.FirstOrDefault(x => x.promocode == coupon.PromoCode);
                            if (dealCoupon != null)
                            {
                                var dealItems = currentDeal.Items.Where(x => x.CouponId == dealCoupon.id.ToString());
                                foreach (var item1 in dealItems)
                                {
                                    // DealItemId is treated as a 1-based position in OrderItems.
                                    // DealItemId 3 updates OrderItems[2].
                                    currentDeal.OrderItems[item1.DealItemId - 1].CouponId = coupon.Id;
                                }
                                if (dealCoupon.promocode.ToLower() == parentPromocode.ToLower())
                                {
                                    currentDeal.OrderItems.Where(x => x.Category == ProductCategory.Specialty.ToString() && !x.Name.Contains("No time")).ToList().ForEach(x => x.CouponId = coupon.Id);

                                }

                            }

                        }
                    }


                }




                // All ModelState errors are joined with "; ". Both return paths answer with
                // success and the cart, so errors reach the client only through theCart.Error.
                string errors = string.Join("; ", ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));

                if (!string.IsNullOrEmpty(errors))
                {
                    theCart.Error = errors;
                    return Ok(Response.OnSuccess(theCart));
                }

                return Ok(Response.OnSuccess(theCart));


            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Removes a coupon by its Id. The Guid constructor throws on text that is not a GUID, and
        /// the catch turns that into a failure payload.
        /// </summary>
        [Route("api/ShoppingCart/RemoveRedeem")]
        [HttpGet]
        public IHttpActionResult RemoveCoupon(string id)
        {


            try
            {
                theCart.RemoveCoupon(new Guid(id));
                var model = new CartViewModel(theCart, null);
                return Ok(Response.OnSuccess(theCart));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }


        /// <summary>
        /// Clears the cart and returns the now-empty cart.
        /// </summary>
        [Route("api/ShoppingCart/EmptyCart")]
        [HttpPost]
        public IHttpActionResult EmptyCart()
        {
            try
            {
                theCart.EmptyCart();

                return Ok(Response.OnSuccess(theCart));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }


        }


        /// <summary>
        /// Stores a table number on the cart. The value must parse as an integer, but the original
        /// string is what gets stored.
        /// </summary>
        [Route("api/ShoppingCart/Table")]
        [HttpPost]
        public IHttpActionResult Table(string tableNumber)
        {

            try
            {
                var tableNbr = 0;

                // Text that does not parse returns not-found with the TableWarning resource text
                // and leaves the cart unchanged.
                if (!Int32.TryParse(tableNumber, out tableNbr))
                {
                    ModelState.AddModelError("Select Table ", ResourceManager.Instance["Resource"]["TableWarning"]);
                    string errors = string.Join("; ", ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));

                    return Ok(Response.OnNotFound(errors));
                }

                theCart.TableNumber = tableNumber;
                // When no store table has this number, FirstOrDefault returns null and reading
                // ShortName throws. The catch then returns a failure before Save runs, although
                // TableNumber has already been set on the in-memory cart.
                var shortTableNumber = CurrentStore.StoreTables.Where(t => t.TableNumber == tableNumber).FirstOrDefault().ShortName;
                theCart.Save();


                return Ok(Response.OnSuccess(theCart));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        /// <summary>
        /// Returns the date and time pick lists together with the cart, plus a flag for the order
        /// cap and a resource key for a closed-hours error.
        /// </summary>
        [Route("api/ShoppingCart/ServiceTime")]
        [HttpGet]
        public IHttpActionResult ServiceTime()
        {
            try
            {
                // The order cap is checked at the store's local time, not at server time.
                var serverTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, theCart.Store.TimeZone);
                bool isExceed = IsMaxOrderExceed(serverTime);
                if (isExceed)
                {
                    isExceed = true;
                }

                var isOpen = theCart.Store.GetStoreHour(theCart.OrderTypeId, DateTime.Now);
                var error = "";
                // The error is a resource key. When the store does not take orders for future
                // days, a fixed key is used. Otherwise Reason is appended, so a Reason of "Closed"
                // gives "IntendedServiceTimeClosed".
                if (!string.IsNullOrEmpty(isOpen.Reason))
                {

                    if (theCart.Store.IsNoFutureDay)
                    {
                        error = "IntendedServiceTimeNoFutureOrder";
                    }
                    else
                    {
                        error = "IntendedServiceTime" + isOpen.Reason;
                    }



                }
                // buildList needs theCart.Store. It returns null when the store is missing.
                var list = buildList();

                list.Error = error;
                list.IsOrderexceed = isExceed;
                var theModel = new Tuple<DatetimeList, ShoppingCart>(list, theCart);
                return Ok(Response.OnSuccess(theModel));


            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        /// <summary>
        /// Sets or clears the intended service time. A ServiceTime of 0 or an empty time string
        /// clears it to null.
        /// </summary>
        [Route("api/ShoppingCart/PostServiceTime")]
        [HttpGet]
        public IHttpActionResult ServiceTime(int ServiceTime, DateTime? IntendedServiceDate, string IntendedServiceTime)
        {
            try
            {
                var list = new DatetimeList();
                if (ServiceTime == 0 || IntendedServiceTime == "")
                {
                    theCart.IntendedServiceTime = null;
                }
                else
                {
                    // Convert.ToDateTime parses using the current culture. A null string is not
                    // caught by the empty check above and becomes DateTime.MinValue.
                    theCart.IntendedServiceTime = Convert.ToDateTime(IntendedServiceTime);

                }
                // Coupons are revalidated for the new time before ServiceTimeWarning is read.
                theCart.ReValidateCoupons();
                var error = theCart.ServiceTimeWarning;
                // When there is a warning, the list carries the error and the cart is returned
                // without Save. The changed time stays only on the in-memory cart.
                if (!string.IsNullOrEmpty(error))
                {
                    if (theCart.Store.IsNoFutureDay)
                    {
                        list.Error = "NoFutureOrder";
                    }
                    else
                    {
                        list.Error = error;
                    }


                    var vmmodel = new Tuple<DatetimeList, ShoppingCart>(list, theCart);
                    return Ok(Response.OnSuccess(vmmodel));
                }


                theCart.Save();
                var model = new Tuple<DatetimeList, ShoppingCart>(list, theCart);
                return Ok(Response.OnSuccess(model));


            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        /// <summary>
        /// Response DTO for the pick lists. DateLIst and TimeLIst hold SelectList objects, and
        /// Error carries a resource key or a warning text.
        /// </summary>
        public class DatetimeList
        {

            public object DateLIst { get; set; }
            public object TimeLIst { get; set; }
            public bool IsOrderexceed { get; set; }
            public string Error { get; set; }
        }
        /// <summary>
        /// One time option. id has the form "MM/dd/yyyy HH:mm:ss" as built in getTimeList, or is
        /// empty for the closed placeholder.
        /// </summary>
        public class ServiceTimeItem
        {
            public string id { get; set; }
            public string text { get; set; }

            /// <summary>
            /// Turns id back into a DateTime for block filtering. An empty id falls back to
            /// DateTime.Now.
            /// </summary>
            public DateTime datetime { get { if (!string.IsNullOrEmpty(this.id)) { return Convert.ToDateTime(this.id); } else { return DateTime.Now; } } }

        }

        /// <summary>
        /// Returns the time options for one day. A missing date means today, and any time of day in
        /// the date is dropped.
        /// </summary>
        [Route("api/ShoppingCart/Times")]
        [HttpGet]
        public IHttpActionResult Times(DateTime? date)
        {
            try
            {
                if (!date.HasValue)
                {
                    date = DateTime.Now;
                }

                var list = getTimeList(date.Value.Date);

                // The SelectList uses id as the value and text as the label.
                var tl = new SelectList(list, "id", "text");

                return Ok(Response.OnSuccess(tl));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// Starts a breadth-first collection of the active, non-deactivated descendants of coupon
        /// id and appends them to coupons.
        /// </summary>
        private void getCoupons(long id, List<SmartCoupon> coupons)
        {

            var childCoupons = ActiveCoupons.Where(s => s.ParentCouponId == id && s.deactived_on == null).ToList();
            SetChildCoupons(coupons, childCoupons);

        }

        /// <summary>
        /// Adds a child coupon's default items to the cart. default_items is a "|" list whose
        /// entries are either "plu" or "crust-plu". For example, "101|7-205" gives CartItem(101)
        /// and CartItem(7, 205).
        /// </summary>
        private void AddChildCouponAndItem(Coupon childCoupon)
        {
            var childCouponDefaultnewSPItems = string.Empty;

            var specialtyID = 0;
            var crustID = 0;
            // An empty or non-numeric entry makes Int32.Parse throw. The exception reaches
            // Redeem's catch.
            var couponDefaultItems = childCoupon.SC.default_items.Split('|').ToList();
            foreach (var itm in couponDefaultItems)
            {
                // Only crustID is reset for each entry. specialtyID is always overwritten, because
                // every entry is parsed.
                crustID = 0;
                if (!itm.Contains('-'))
                {
                    specialtyID = Int32.Parse(itm);
                }
                else if (itm.Contains('-'))
                {
                    specialtyID = Int32.Parse(itm.Split('-')[1]);
                    crustID = Int32.Parse(itm.Split('-')[0]);
                }


                CartItem cartItem = null;

                if (specialtyID > 0)
                {
                    // FirstOrDefault throws if the plu is not among the active products. The tag
                    // text is cut to the first "|" segment, then the part after its last ":", then
                    // the part before the first ",". For example, "size:L,M|x" gives "L".
                    var tags = ActiveProducts.FirstOrDefault(p => p.plu == specialtyID).tags;
                    if (!string.IsNullOrEmpty(tags))
                    {
                        // This value is not reset between entries. An entry whose product has no
                        // tags reuses the value from the previous entry.
                        childCouponDefaultnewSPItems = tags.Split('|').First().Split(':').Last().Split(',').First();
                    }
                }


                if (cartItem == null)
                {
                    if (specialtyID > 0 && crustID == 0)
                    {
                        cartItem = new CartItem(specialtyID);
                    }
                    if (specialtyID > 0 && crustID > 0)
                    {
                        cartItem = new CartItem(crustID, specialtyID);
                    }


                }
                if (cartItem != null)
                {
                    cartItem.SetStore(CurrentUser.StoreDefault.Value);
                }



                // The order-builder model combines the tag value, the products and the cart item.
                // Wing items have SPPlu cleared before conversion.
                var dealItem = new OrderBuilderViewModel(childCouponDefaultnewSPItems, ActiveProducts, cartItem, false);
                if (dealItem != null)
                {
                    if (dealItem.Category.Contains("Wing"))
                    {
                        dealItem.SPPlu = null;
                    }
                    var newItem = dealItem.ToItem(CurrentUser.StoreDefault.Value);
                    // An item with an existing ItemId updates its cart line. Any other item is
                    // added as new. Both calls respect the store's MaxCoupons.
                    if (dealItem.ItemId != Guid.Empty)
                    {
                        theCart.Update(newItem, CurrentStore.MaxCoupons);

                    }
                    else
                    {
                        theCart.AddToCart(newItem, maxCoupons: CurrentStore.MaxCoupons);
                    }



                }
            }

        }
        /// <summary>
        /// Appends each coupon at the current level to coupons and gathers the children of that
        /// whole level. It then recurses, so parents always come before their descendants. The
        /// recursion stops only when a level yields no children.
        /// </summary>
        private void SetChildCoupons(List<SmartCoupon> coupons, List<SmartCoupon> firstChildCoupons)
        {
            var childCoupons = new List<SmartCoupon>();
            foreach (var item in firstChildCoupons)
            {
                coupons.Add(item);
                childCoupons.AddRange(ActiveCoupons.Where(p => p.ParentCouponId == item.id && p.deactived_on == null).ToList());
            }
            if (childCoupons.Count > 0)
            {
                SetChildCoupons(coupons, childCoupons);
            }
        }





        /// <summary>
        /// A numeric PromoId is looked up by coupon id in any store. Any other text is matched by
        /// code, ignoring case, within the current store.
        /// </summary>
        [Route("api/ShoppingCart/GetCoupon")]
        [HttpGet]
        public IHttpActionResult GetCoupon(string PromoId)
        {
            long pId;
            var isId = long.TryParse(PromoId, out pId);

            if (isId)
            {
                var couponById = Uow.Instance.RepoOf<SmartCoupon>().Get(s => s.id == pId).FirstOrDefault();

                if (couponById == null)
                {
                    return Ok(Response.OnNotFound("We're very sorry, but the Coupon cannot be found, either offer is expired or not valid anymore"));

                }

                return Ok(Response.OnSuccess(couponById));

            }
            var Coupon = Uow.Instance.RepoOf<SmartCoupon>().Get(s => s.promocode.ToUpper() == PromoId.ToUpper() && CurrentStore.id == s.storeId).FirstOrDefault();

            // A missed code lookup still returns success, with a null coupon.
            return Ok(Response.OnSuccess(Coupon));
        }
        /// <summary>
        /// Looks up an email-marketing campaign by id. A campaign that is not found gives not-found
        /// with the text "Coupon Not Found".
        /// </summary>
        [Route("api/ShoppingCart/GetCampaign")]
        [HttpGet]
        public IHttpActionResult GetCampaign(int CampaignId)
        {
            var campaign = Uow.Instance.RepoOf<BRASALIX.Models.EntityModel.EmailMarketing.Campaign>().GetById(CampaignId);
            if (campaign != null)
            {
                return Ok(Response.OnSuccess(campaign));
            }
            else
            {
                return Ok(Response.OnNotFound("Coupon Not Found"));
            }
        }
        /// <summary>
        /// Applies a coupon by id after checking its date range against the server's current date,
        /// day by day.
        /// </summary>
        [Route("api/ShoppingCart/ApplyPromoCode")]
        [HttpGet]
        public IHttpActionResult ApplyPromoCode(int Promoid)
        {
            var Promocode = Uow.Instance.RepoOf<SmartCoupon>().Get(s => s.id == Promoid).FirstOrDefault();
            String errorMessage = string.Empty;

            if (Promocode != null)
            {
                if (Promocode.coupon_start_date.Date > DateTime.Now.Date)
                {
                    errorMessage = "CouponNotAvailableYet";

                    // The key is looked up in FranchiseResource. When found, {0} and {1} in the
                    // text are filled with the start and end dates. When not found, the raw key is
                    // returned as the message.
                    var resource = Uow.Instance.RepoOf<FranchiseResource>().GetAll().Where(s => s.ResourceKey.Equals(errorMessage)).AsNoTracking().FirstOrDefault();


                    if (resource != null)
                    {
                        errorMessage = string.Format(resource.ResourceValue, Promocode.coupon_start_date.Date, Promocode.coupon_end_date.Date);
                    }

                    return Ok(Response.OnNotFound(errorMessage));

                }

                if (Promocode.coupon_end_date.Date < DateTime.Now.Date)
                {
                    errorMessage = "CouponExpired";

                    var resource = Uow.Instance.RepoOf<FranchiseResource>().GetAll().Where(s => s.ResourceKey.Equals(errorMessage)).AsNoTracking().FirstOrDefault();


                    if (resource != null)
                    {
                        errorMessage = string.Format(resource.ResourceValue, Promocode.coupon_start_date.Date, Promocode.coupon_end_date.Date);
                    }

                    return Ok(Response.OnNotFound(errorMessage));
                }


                // Coupons that use the deal builder are not applied here. The rest of the method
                // still runs for them.
                if (!Promocode.use_dealbuilder)
                {

                    TryApplyPromoCode(Promocode);
                }



                if (!ModelState.IsValid)
                {
                    // Errors are joined with " | " and then used as a resource key. Only a single
                    // error can match a key, and otherwise the joined text is returned as it
                    // stands.
                    errorMessage = string.Join(" | ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage));
                    var resource = Uow.Instance.RepoOf<FranchiseResource>().GetAll().Where(s => s.ResourceKey.Equals(errorMessage)).AsNoTracking().FirstOrDefault();
                    if (resource != null)
                    {
                        errorMessage = resource.ResourceValue;
                    }
                    return Ok(Response.OnNotFound(errorMessage));
                }
                SaveIfAuthUser(CurrentUser);
                // The coupon is reloaded from ActiveCoupons. A coupon that exists but is not
                // active ends as "Offer Not Found".
                Promocode = ActiveCoupons.Where(c => c.id == Promoid).FirstOrDefault();
                if (Promocode != null)
                {
                    return Ok(Response.OnSuccess(Promocode));
                }
            }
            return Ok(Response.OnNotFound("Offer Not Found"));

        }


        /// <summary>
        /// Reports whether the current user has any history row for this coupon, as a boolean.
        /// </summary>
        [Route("api/ShoppingCart/GetCouponHistory")]
        [HttpGet]
        public IHttpActionResult GetCouponHistory(long id)
        {

            var CouponHistory = Uow.Instance.RepoOf<UserCouponHistory>().Get(a => a.UserId == CurrentUser.id && a.CouponId == id).FirstOrDefault();
            return Ok(Response.OnSuccess(CouponHistory != null));
        }
        /// <summary>
        /// Validates a coupon and attaches it to the cart, then adds its default items. This only
        /// happens when the code is non-empty and the cart has an order type. Errors go into
        /// ModelState as raw resource keys, and ApplyPromoCode turns them into text.
        /// </summary>
        private void TryApplyPromoCode(SmartCoupon promoCoupon)
        {
            if (!string.IsNullOrEmpty(promoCoupon.promocode) && theCart.OrderType != null)
            {
                var coupon = new Coupon() { PromoCode = promoCoupon.promocode };
                coupon.SetStore(CurrentUser.StoreDefault.Value, true, CurrentUser.OrderTypeId, theCart.ZoneTaxRates);
                if (coupon.SC != null && coupon.SC.limit_one_per_customer == true && string.IsNullOrEmpty(AccessToken))
                {
                    ModelState.AddModelError("PromoCode", "CouponOnlyGoodForSignedInCustomer");
                    return;
                }

                // This call passes no maximum coupon count, unlike the call in Redeem.
                var couponValidate = CouponValidator.CouponValidate(theCart, coupon);

                if (couponValidate != null)
                {
                    ModelState.AddModelError("PromoCode", couponValidate.ErrorMessage);
                }
                else
                {
                    theCart.AddCoupon(coupon);

                    if (!string.IsNullOrEmpty(promoCoupon.default_items))
                    {
                        // Empty entries are skipped. A "crust-plu" entry goes through AddSpecialty
                        // with dealId 0, so no deal slot is swapped. Its result is discarded, and
                        // because AddSpecialty catches its own exceptions, a bad entry does not
                        // stop the others.
                        promoCoupon.default_items.Split('|').ToList().ForEach(m =>
                        {
                            if (m.Length > 0)
                            {
                                if (m.Split('-').Length > 1)
                                {
                                    AddSpecialty(Convert.ToInt32(m.Split('-')[1]), Convert.ToInt32(m.Split('-')[0]), "", "", 0, 0, "", 1);
                                    // This return leaves only the lambda for the current entry.
                                    // The remaining entries are still processed.
                                    return;
                                }

                                // A plain entry is added as a single-plu item. Convert.ToInt32
                                // throws on text that is not a number.
                                theCart.AddToCart(new CartItem(Convert.ToInt32(m)));
                                
                            }
                        });
                    }
                }
            }
        }





        /// <summary>
        /// Builds the time options for one date. Slots are stepped from midnight until the store's
        /// closing time, and blocked ranges are removed afterwards.
        /// </summary>
        private List<ServiceTimeItem> getTimeList(DateTime date)
        {
            var serverDateTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, CurrentStore.TimeZone);

            // Block rows are rows whose BlockSlotTime is no earlier than the store-local now minus
            // their own BlockSlotTimeMinutes. This condition is evaluated in the database through
            // DbFunctions.
            var block = Uow.Instance.RepoOf<StoreTimeSlotValues>().GetAll().Where(s => s.StoreId == CurrentStore.id && s.OrderTypeId == CurrentUser.OrderTypeId
                        && s.BlockSlotTime >= DbFunctions.AddMinutes(serverDateTime, -s.BlockSlotTimeMinutes)).Distinct().ToList();
            // The first block row's minutes set the slot step. With no rows, the step is 15
            // minutes.
            var waitTime = (block != null && block.Count() > 0) ? block.FirstOrDefault().BlockSlotTimeMinutes : 15;
            var times = new List<ServiceTimeItem>();
            var closedTimeList = new List<DateTime>();

            var serverTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, theCart.Store.TimeZone);
            // isFuture compares against the server date, not the store-local date.
            bool isFuture = date.Date != DateTime.Now.Date;
            var OpenNow = theCart.GetStoreHour(CurrentUser.OrderTypeId, date, isFuture);
            // The cutoff is the store's closing time when hours are found. With no hours, a
            // non-master store gets midnight of the date, so nothing is listed and the "Closed"
            // placeholder appears.
            DateTime cutOffTime = date.Add(TimeSpan.FromDays(1));
            if (OpenNow != null)
            {

                cutOffTime = OpenNow.End;
            }
            else
            {
                if (theCart.Store.id != AppSettings.MasterStoreID)
                {
                    cutOffTime = date.Date.AddDays(0);
                }
            }
            // Lead time is the cart's ServiceTime in minutes, or 30 minutes when it has none.
            var serviceTimeSpan = theCart.ServiceTime != null ? TimeSpan.FromMinutes(theCart.ServiceTime.Value) : TimeSpan.FromMinutes(30);
            for (var i = 0; ; i++)
            {
                var timeSpan = TimeSpan.FromMinutes(i * waitTime);
                DateTime currendDate = date.Date.Add(timeSpan);
                if (currendDate > cutOffTime)
                {
                    break;
                }
                if (OpenNow != null)
                {
                    // The order cap is checked at 10 minutes before the slot.
                    bool IsMaxOrderExceedTime = IsMaxOrderExceed(currendDate.AddMinutes(-10));

                    // A slot is listed only if it is at least the lead time after opening and
                    // after the current local time, and is under the cap. For example, with a
                    // 15-minute step, opening at 11:00, a 30-minute lead and a current time of
                    // 10:00, the first slot is 11:30.
                    if (currendDate >= OpenNow.Start.Add(serviceTimeSpan) && currendDate >= serverTime.Add(serviceTimeSpan)
                        && !IsMaxOrderExceedTime)
                    {
                        // Slots past midnight carry the weekday in their label. For example, with
                        // a 15-minute step, i = 96 reaches 00:00 of the next day.
                        if (currendDate.Date == date.Date)
                            times.Add(new ServiceTimeItem
                            {
                                id = currendDate.ToString("MM/dd/yyyy") + " " + new DateTime(timeSpan.Ticks).ToString("HH:mm:ss"),
                                text = currendDate.ToString("hh:mm tt")
                            });
                        else
                            times.Add(new ServiceTimeItem
                            {
                                id = currendDate.ToString("MM/dd/yyyy") + " " + new DateTime(timeSpan.Ticks).ToString("HH:mm:ss"),
                                text = currendDate.ToString("hh:mm tt dddd")
                            });
                    }
                }
            }

            // If no slot qualifies, one placeholder with an empty id says the store is closed on
            // that date.
            if (!times.Any())
            {
                times.Add(new ServiceTimeItem
                {
                    id = "",
                    text = string.Format("Closed {0}", date.ToShortDateString())
                });
            }
            if (block.Any())
            {
                foreach (var timeBlockItem in block)
                {
                    // Removes slots from BlockSlotTime up to just before BlockSlotTime plus its
                    // minutes. Subtracting 0.1 minute leaves the slot at the exact end of the
                    // block.
                    var removeItem = times.Where(s => s.datetime >= timeBlockItem.BlockSlotTime && s.datetime <= timeBlockItem.BlockSlotTime.AddMinutes(timeBlockItem.BlockSlotTimeMinutes - .1)).ToList();
                    foreach (var Item in removeItem)
                    {
                        times.Remove(Item);
                    }
                }
            }
            return times;
        }
        /// <summary>
        /// Returns true only when the time falls inside the store-and-order-type window (FvOpen to
        /// FvClose), a positive AllowedMaxOrders is set, and the stored order count has reached it.
        /// For example, a cap of 20 with a count of 20 gives true. With no hour row, a missing
        /// window or a cap of 0, it returns false.
        /// </summary>
        public bool IsMaxOrderExceed(DateTime filterTime)
        {
            DateTime startime = filterTime;
            var store_order_type_time = Uow.Instance.RepoOf<BRASALIX.Models.StoreOrderTypeHour>().Get(s =>
                        s.OrderTypeId == this.theCart.OrderTypeId &&
                        s.StoreId == this.theCart.Store.id).FirstOrDefault();
            if (store_order_type_time != null)
            {
                if (store_order_type_time.FvOpen != null && store_order_type_time.FvClose != null)
                {
                    if (store_order_type_time.FvOpen <= startime.TimeOfDay && store_order_type_time.FvClose >= startime.TimeOfDay)
                    {
                        if (store_order_type_time.AllowedMaxOrders > 0)
                        {
                            var count = Uow.Instance.GetMaxAllowed(this.theCart.Store.id, this.theCart.OrderTypeId, startime);
                            if (count >= store_order_type_time.AllowedMaxOrders)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the date list and the time list for the current selection. It returns null when
        /// the cart has no store.
        /// </summary>
        public DatetimeList buildList()
        {
            if (theCart.Store == null)
            {
                return null;
            }
            var serverTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, theCart.Store.TimeZone);
            var today = serverTime.Date;
            var dates = new List<string>();
            // Seven consecutive dates are listed as long date strings, starting from the
            // store-local today.
            for (int i = 0; i < 7; i++)
            {
                dates.Add(today.AddDays(i).ToLongDateString());
            }
            if (theCart.Store.NoFutureDaysList.Count() > 0)
            {
                var removeDates = new List<string>();
                foreach (var day in dates)
                {
                    // The long date string is parsed back to get its weekday, which is compared as
                    // an integer (Sunday is 0). Weekdays in NoFutureDaysList are removed,
                    // including today when it matches.
                    int dayofWeek = (int)Convert.ToDateTime(day).DayOfWeek;
                    if (theCart.Store.NoFutureDaysList.Any(d => d == dayofWeek))
                    {
                        removeDates.Add(day);
                    }
                }
                foreach (var day in removeDates)
                {
                    dates.Remove(day);
                }
            }
            // The selected date defaults to the store-local now. When the cart has an intended
            // service time, that time is used instead.
            var selectedDate = serverTime;
            string selectedTime = null;
            if (theCart.IntendedServiceTime.HasValue)
            {
                selectedDate = theCart.IntendedServiceTime.Value;
                selectedTime = theCart.IntendedServiceTime.Value.ToString("hh:mm tt");
            }
            // The time list is always built for the selected date.
            var times = getTimeList(selectedDate);
            var list = new DatetimeList();
            list.DateLIst = new SelectList(dates, selectedDate.ToShortDateString());
            list.TimeLIst = new SelectList(times, "id", "text", selectedTime);
            return list;
        }
    }
}
