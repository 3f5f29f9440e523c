/*
 * Web API endpoints for the signed-in user's addresses: save, soft-delete, list, fetch, and select
 * one as active, which may move the user to another store. Each action acts only on addresses
 * whose UserId matches CurrentUser.id, and every outcome goes back as HTTP 200 with a Response
 * envelope, exceptions included. Select geocodes the address and asks Uow for stores that serve
 * it. It then either returns an AddressViewModel naming a problem through ReturnEditOnError, with
 * ChangedStore carrying store details into it, or switches the user to delivery from that store
 * and re-prices theCart.
 */
using System;
using System.Linq;
using System.Web.Http;
using BriveVex.Models;
using BriveVex.Controllers.Base;
using BRASALIX.Models;
using System.Web.Http.ModelBinding;
using Web.Utility;

namespace BriveVex.Controllers
{
    public class AddressController : BaseApiController
    {
        /// <summary>
        /// Select sets this before calling ReturnEditOnError with FoundStoreInOldSystemMessage,
        /// because that branch reads the store's NickName and Address.
        /// </summary>
        private Store ChangedStore;

        [Route("api/address")]
        [HttpPost]
        public IHttpActionResult Post(Address address)
        {
            try
            {
                int addressid = address.id;
                // A missing country defaults to US before the address is geocoded and saved.
                if (string.IsNullOrEmpty(address.Country))
                {
                    address.Country = "US";
                }
                
                if (ModelState.IsValid)
                {
                    // For an edit, the stored row must belong to the caller. A missing row gives
                    // null through ?., which also fails the comparison, so both cases answer
                    // Address Not Found before anything is written.
                    if (addressid != 0 && Uow.Instance.RepoOf<Address>().GetById(addressid)?.UserId != CurrentUser.id)
                        return Ok(Response.OnNotFound("Address Not Found"));

                    address.UserId = CurrentUser.id;
                    GeoCoder.GeoCode(address, false);

                    // Only delivery customers are refused an address the geocoder could not place;
                    // other order types save it without a location.
                    if (address.Location == null && CurrentUser.OrderTypeId == (int)OrderTypes.Delivery)
                    {
                       return Ok(Response.OnNotFound(ResourceManager.Instance["Resource"]["NonDeliverableAddressError"]));
                    }

                    if (address.id == 0)
                        Uow.Instance.RepoOf<Address>().Add(address, true);
                    else
                        Uow.Instance.RepoOf<Address>().Update(address, true);
                    // addressid holds the id that was sent in, not the id after saving. When it
                    // was 0, the saved address becomes the default and the user is switched to
                    // delivery and flagged IsNewStore.
                    if (addressid == 0)
                    {
                        CurrentUser.OrderTypeId = (int)OrderTypes.Delivery;
                        CurrentUser.AddressDefault = address.id;
                        CurrentUser.IsNewStore = true;
                        SaveIfAuthUser(CurrentUser);
                    }
                    return Ok(Response.OnSuccess(address));
                }
                else
                {
                    var errors = string.Join("; ",
                   ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                    return Ok(Response.OnNotFound(errors));
                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
   


        /// <summary>
        /// Removal is soft: NotActive is set and the row updated. The list action then stops
        /// returning the address, while Get by id still returns it.
        /// </summary>
        [Route("api/Delete")]
        [HttpGet]
        public IHttpActionResult Delete(int id)
        {
            try
            {
                Address address = Uow.Instance.RepoOf<Address>()
                    .GetById(id);

                // A missing id, or one owned by someone else, answers OnSuccess(false) rather than
                // a not-found envelope.
                if (address != null && address.UserId == CurrentUser.id)
                {
                    address.NotActive = true;
                    Uow.Instance.RepoOf<Address>().Update(address, true);
                    return Ok(Response.OnSuccess(true));
                }
                else
                    return Ok(Response.OnSuccess(false));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/address/list")]
        [HttpGet]
        public IHttpActionResult Get(Guid userid)
        {
            try
            {
                // The filter also requires userid to equal the caller's id, so asking for another
                // user's list yields an empty success list rather than an error; soft-deleted rows
                // are excluded.
                var allAddresses = Uow.Instance.RepoOf<Address>()
                   .GetAll().Where(a => a.UserId == userid && userid == CurrentUser.id && a.NotActive==false).ToList();

                return Ok(Response.OnSuccess(allAddresses.ToList()));
                
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/address")]
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            try
            {
                Address address = Uow.Instance.RepoOf<Address>()
                   .GetById(id);

                if(address != null && address.UserId == CurrentUser.id)
                return Ok(Response.OnSuccess(address));
                else return Ok(Response.OnNotFound("Address Not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/Select")]
        [HttpPost]
        public IHttpActionResult Select(int id, bool forcestore = false)
        {
            try
            {
                AddressViewModel VM = new AddressViewModel();

                if (id > 0 && Uow.Instance.RepoOf<Address>().GetById(id)?.UserId != CurrentUser.id)
                    return Ok(Response.OnNotFound("Address Not Found"));

                // Choosing an address makes it the user's default, saved only when it differs; for
                // example, default 3 with id 5 stores 5.
                if (id > 0 && CurrentUser.AddressDefault != id)
                {
                    CurrentUser.AddressDefault = id;
                    SaveIfAuthUser(CurrentUser);
                }

                if (CurrentUser.OrderTypeId != 0 || CurrentUser.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    // With an order type set but no address id, a blank US Home address is
                    // returned with the NonDeliverableAddressError key.
                    if (id == 0)
                    {
                        var addr = new Address
                        {
                            Country = "US",
                            Type = "Home"
                        };
                        return ReturnEditOnError(VM, addr, "NonDeliverableAddressError");
                    }
         
                    var address = Uow.Instance.RepoOf<Address>()
                       .GetById(id);

                    // An address with no stored location is geocoded now; if Location is still
                    // null, the NoStoreFoundMessage result is returned.
                    if(address.Location==null)
                    GeoCoder.GeoCode(address,true);

                    if (address.Location!=null)
                    {
                        var stores = Uow.Instance.GetStoresByAddress(id, 0, CurrentUser.FranchiseId.ToString());

                        if (stores.Any())
                        {
                            var firstOrDefault = Uow.Instance.RepoOf<Store>()
                                .GetAll().Where(s => s.id == stores.First() && s.OnlineActive)
                                .FirstOrDefault();
                            var store = Uow.Instance.RepoOf<Store>().GetById(stores.First());

                            var storeId = store.id;
                            if (CurrentUser.StoreDefault != store.id)
                            {
                                // When the allowed-store list is non-empty and lacks the first
                                // store found, the response carries FoundStoreInOldSystemMessage
                                // plus that store's details; an empty list allows any store.
                                if(GetAllowStoreOnMapIds().Any() && !GetAllowStoreOnMapIds().Any(s => s == storeId))
                                {
                                    ChangedStore = store;
                                    var addStoreError=ReturnEditOnError(VM, address, "FoundStoreInOldSystemMessage");
                                    if (addStoreError !=null)
                                        return addStoreError;
                                }

                                // Moving to a different store returns
                                // AddressFoundInDifferentStoreWarning unless forcestore is true,
                                // so only a forced call reaches the store change.
                                if (!forcestore)
                                {
                                    // we are moving store and no force store
                                    var warningOnStoreChange = ReturnEditOnError(VM, address, "AddressFoundInDifferentStoreWarning");
                                    if (warningOnStoreChange != null)
                                        return warningOnStoreChange;
                                }

                                CurrentUser.StoreDefault = storeId;

                                // After a store change, a cart holding items or promotions is
                                // emptied.
                                if (theCart.Items.Any() || theCart.PromoList.Any())
                                    theCart.EmptyCart();
                            }

                            // From here the user is on delivery from the found store, whether or
                            // not it changed. The OrderType cookie is cleared and the user saved,
                            // coupons are re-evaluated, and each item and coupon is reset to
                            // storeId with the cart's zone tax rates before the cart is saved.
                            CookieHelper.ClearCookie("OrderType");
                            CurrentUser.OrderTypeId = (int)OrderTypes.Delivery;
                            CurrentUser.IsNewStore = true;
                            SaveIfAuthUser(CurrentUser);
                            theCart.ReEvaluateCoupon();

                            foreach (CartItem item in theCart.Items)
                            {
                                item.SetStore(storeId, true, CurrentUser.OrderTypeId, theCart.ZoneTaxRates);
                            }

                            foreach (Coupon coupon in theCart.Coupons)
                            {
                                coupon.SetStore(storeId, true, CurrentUser.OrderTypeId, theCart.ZoneTaxRates);
                            }

                            theCart.Save();
                        }
                        else
                        {
                            var NoStoreFoundError = ReturnEditOnError(VM, address, "NoStoreFoundMessage");

                            if (NoStoreFoundError != null)
                                return NoStoreFoundError;
                        }
                    }
                    else
                    {
                        var NoStoreFoundError = ReturnEditOnError(VM, address, "NoStoreFoundMessage");

                        if (NoStoreFoundError != null)
                            return NoStoreFoundError;
                    }
                }
                VM.Cart = theCart;

                return Ok(Response.OnSuccess(VM));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Builds the non-fatal outcome: the address, the resource key as Error and CurrentStore go
        /// into the view model. It is returned as a success envelope, so the problem is signalled
        /// by VM.Error and not by the envelope status.
        /// </summary>
        private IHttpActionResult ReturnEditOnError(AddressViewModel VM, Address addr, string ResourceKey)
        {
            var message = ResourceManager.Instance["Resource"][ResourceKey];

            // Only this key gets the store's nickname and address appended to the message and the
            // store copied to VM.ChnagedStore.
            if(ResourceKey == "FoundStoreInOldSystemMessage")
            {
                message += "<br><strong>" + ChangedStore.NickName + "</strong>"+ ChangedStore.Address.FullAddressMinusStreet2;
                VM.ChnagedStore = ChangedStore;
            }

            VM.Address = addr;
            VM.Error = ResourceKey;
            VM.CurrentStore = CurrentStore;
            return Ok(Response.OnSuccess(VM));
        }
    }
}
