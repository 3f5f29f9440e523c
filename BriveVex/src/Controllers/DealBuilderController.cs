/*
 * Web API endpoints for a deal-building flow that keeps its working deal in the cart as
 * theCart.CurrentDeal. Get checks the coupons already in the cart and the requested coupon, then
 * either builds, stores and saves a new deal or returns the stored one. changeSpecialty and
 * SaveDealitemAndReturn rebuild one deal slot's cart item, swap it into the stored deal, update
 * that slot's selection lists and save the cart. UpdateDealItem returns builder sections for one
 * slot, and PostDeal adds each of the stored deal's items to the cart. Every action catches
 * exceptions and answers HTTP 200, so success, not-found and failure are told apart only by the
 * Response wrapper in the body.
 */
using BRASALIX.Models;
using BriveVex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace BriveVex.Controllers
{
    public class DealBuilderController: BriveVex.Controllers.Base.BaseApiController
    {
        /// <summary>
        /// Any non-empty mode returns the deal already stored in the cart without rebuilding it. An
        /// empty mode builds a fresh deal for coupon id and replaces whatever deal was stored
        /// before. PreCheck runs first in both cases.
        /// </summary>
        [HttpGet]
        [Route("api/DealBuilder/")]
        public IHttpActionResult Get(int id,  string mode = "")
        {
            try
            {
                // PreCheck returns null when every check passes; any text it returns is sent back
                // as a not-found response and no deal is built or read.
                string resultMessage = PreCheck(id);
                if (resultMessage != null)
                {
                    return Ok(Response.OnNotFound(resultMessage.ToString()));
                }

                DealBuilderViewModel model = null;
                if (mode != "")
                {
                    // No new deal is built here, so the result is null if the cart holds no
                    // current deal.
                    model = theCart.CurrentDeal;
                }
                else
                {
                    model = new DealBuilderViewModel(id, ActiveProducts, ActiveCoupons, CurrentStore.id);
                    // The new deal must be saved on the cart because the other actions find it
                    // only through theCart.CurrentDeal.
                    theCart.CurrentDeal = model;
                    theCart.Save();
                }
                return Ok(Response.OnSuccess(model));
            }
            catch (Exception ex)
            {
                // Exceptions are reported as a failure payload inside a 200 response, not as an
                // error status.
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Runs its checks in order and returns the first failure message. First, for each coupon
        /// already in the cart, it checks for conflicts with other cart coupons and validates the
        /// coupon. Next, for the requested coupon, it checks the sign-in requirement and validates
        /// it. smartCoupon is null when id matches no active coupon, and that null is still passed
        /// to SmartCouponValidate.
        /// </summary>
        private string PreCheck(int id)
        {
            var smartCoupon  = ActiveCoupons.Where(s => s.id == id).FirstOrDefault();
            foreach (var cartCoupon in theCart.Coupons)
            {
                // Promo codes are compared case-insensitively. Example: a cart holding "SAVE" (not
                // allowed with other offers) and "extra" fails, because "extra" differs from
                // "save". A cart holding only "SAVE" and "save" passes.
                if (!cartCoupon.SC.allowed_with_other_offer && theCart.Coupons.Any(c => c.PromoCode.ToLower() != cartCoupon.PromoCode.ToLower()))
                {
                    return Web.Utility.ResourceManager.Instance["Resource"]["NotAllowedOfferMessage"].ToString();
                }

                // The validator returns null on success; otherwise its ErrorMessage becomes the
                // result.
                var cartCouponMessage = CouponValidator.CouponValidate(theCart, cartCoupon, CurrentStore.MaxCoupons);
                if (cartCouponMessage != null)
                {
                    return cartCouponMessage.ErrorMessage;
                }
            }

            if (smartCoupon != null)
            {
                // Only an explicit true on limit_one_per_customer blocks anonymous users; other
                // values skip this check.
                if (smartCoupon.limit_one_per_customer == true && !User.Identity.IsAuthenticated)
                {
                    return Web.Utility.ResourceManager.Instance["Resource"]["CouponOnlyGoodForSignedInCustomer"];
                }
            }

            var result = CouponValidator.SmartCouponValidate(theCart, smartCoupon, CurrentStore.MaxCoupons);
            if (result != null)
            {
                return result.ErrorMessage;
            }
            return null;
        }

        /// <summary>
        /// Builds a cart item from a base PLU and an optional specialty PLU and normalises it
        /// through OrderBuilderViewModel. When a deal is stored and DealItemId is positive, it puts
        /// the item into that deal slot, updates the slot's selection lists and saves the cart. The
        /// built item is returned whether or not a deal was updated.
        /// </summary>
        [HttpGet]
        [Route("api/DealBuilder/change")]
        public IHttpActionResult changeSpecialty(string  Category, int BasePlu, int SPPlu, int DealItemId = 0)
        {
            try
            {
                CartItem item = null;
                if (Category == null)
                {
                    // A missing category defaults to "Pizza" before it reaches
                    // OrderBuilderViewModel and the deal slot.
                    Category = "Pizza";
                }
                if (item == null)
                {
                    // A zero or negative SPPlu builds a plain base item with no specialty.
                    if (SPPlu > 0)
                    {
                        item = new CartItem(BasePlu, SPPlu);
                    }
                    else
                    {
                        item = new CartItem(BasePlu);
                    }
                }
                item.SetStore(CurrentStore.id);
                OrderBuilderViewModel orderBuilderViewModel = new OrderBuilderViewModel(Category, ActiveProducts, item, true);
                // ToItem's result replaces item, so the store has to be set again on the new
                // object.
                item = orderBuilderViewModel.ToItem(CurrentStore.id);
                item.SetStore(CurrentStore.id);

                var deal = theCart.CurrentDeal;
                if (deal != null)
                {
                    if (DealItemId > 0)
                    {
                        // The slot is expected to exist in OrderItems, because its index decides
                        // where the replacement goes.
                        var selectedItem = deal.OrderItems.Where(x => x.DealItemId == DealItemId).FirstOrDefault();
                        item.DealItemId = DealItemId;
                        item.Category = Category;
                        var index = deal.OrderItems.IndexOf(selectedItem);
                        // Inserting before the old item and then removing the old one keeps the
                        // order. Example: the old item at index 2 moves to 3 when the new one is
                        // inserted at 2, and removing it leaves the new item at 2.
                        deal.OrderItems.Insert(index, item);
                        deal.OrderItems.Remove(selectedItem);
                        var selectedDealItem = deal.Items.Where(x => x.DealItemId == DealItemId).FirstOrDefault();
                        // The slot's SPPlu is copied from the rebuilt item so that later calls see
                        // the specialty the customer chose.
                        selectedDealItem.SPPlu = item.SPPlu;

                        if (selectedDealItem.SpecialtySelection != null)
                        {
                            if (selectedDealItem.SpecialtySelection.Count() > 0) {
                                // At most one specialty option is kept selected: the previous
                                // choice is cleared before the option whose Value equals the new
                                // SPPlu is marked.
                                var defaultSelectedSp = selectedDealItem.SpecialtySelection.Where(p => p.Selected == true).FirstOrDefault();
                                if (defaultSelectedSp != null)
                                {
                                    defaultSelectedSp.Selected = false;
                                }
                                var selectedSp = selectedDealItem.SpecialtySelection.Where(p => p.Value == item.SPPlu.ToString()).FirstOrDefault();
                                if (selectedSp != null)
                                {
                                    selectedSp.Selected = true;
                                }
                                selectedDealItem.SpecialtySelection = selectedDealItem.SpecialtySelection;
                            }
                        }
                        if (selectedDealItem.SubCategorySelection != null)
                        {
                            if (selectedDealItem.SubCategorySelection.Count() > 0) {
                                // The previous subcategory choice is cleared first, so at most one
                                // option stays selected even when none of the rules below matches.
                                var deafultSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Selected == true).FirstOrDefault();
                                if (deafultSubCat != null)
                                {
                                    selectedDealItem.SubCategorySelection.Where(p => p.Selected == true).FirstOrDefault().Selected = false;
                                }
                                // When the slot offers no specialties and has no specialty PLU,
                                // the subcategory option is matched by base PLU. Otherwise it is
                                // matched by the specialty PLU when one is set. When no option
                                // matches, none is selected.
                                System.Web.Mvc.SelectListItem selectedSubCat = null;
                                if (selectedDealItem.SPPlu == 0 && (selectedDealItem.SpecialtySelection == null || selectedDealItem.SpecialtySelection.Count() == 0))
                                {
                                    selectedSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Value == item.Plu.ToString()).FirstOrDefault();
                                }
                                else if (item.SPPlu > 0)
                                {
                                    selectedSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Value == item.SPPlu.ToString()).FirstOrDefault();
                                }
                                else
                                {
                                    selectedSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Value == item.Plu.ToString()).FirstOrDefault();
                                }
                                if (selectedSubCat != null)
                                {
                                    selectedSubCat.Selected = true;
                                }
                                selectedDealItem.SubCategorySelection = selectedDealItem.SubCategorySelection;
                            }
                        }
                        index = deal.Items.IndexOf(selectedDealItem);
                        deal.Items.Insert(index, selectedDealItem);
                        deal.Items.Remove(selectedDealItem);
                        // Saving persists the changed OrderItems and selection lists on the stored
                        // deal.
                        theCart.Save();
                    }
                }
                if (item != null)
                {
                    return Ok(Response.OnSuccess(item));
                }
                return Ok(Response.OnNotFound("Cart Item Is Empty"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Returns the builder model for one deal slot so the client can edit it. With a positive
        /// SPPlu, a fresh item replaces the slot's item: for a "Wing" category the SPPlu alone
        /// becomes the base PLU, and otherwise the slot's base PLU is kept with the new specialty.
        /// </summary>
        [HttpGet]
        [Route("api/DealBuilder/UpdateDealItem")]
        public IHttpActionResult UpdateDealItem(int dealId, int dealItemId, int? SPPlu)
        {
            try
            {
                DealBuilderViewModel deal = theCart.CurrentDeal;
                if (deal != null)
                {
                    // SingleOrDefault expects at most one item per dealItemId. With more than one
                    // it throws, and the catch reports a failure.
                    CartItem cartItem = deal.OrderItems.SingleOrDefault((i) => i.DealItemId == dealItemId);
                    if (SPPlu.HasValue && SPPlu.Value > 0)
                    {
                        // The existing slot item is needed here, because its Category and Plu
                        // decide how the replacement is built.
                        if (cartItem.Category.Contains("Wing"))
                        {
                            cartItem = new CartItem(SPPlu.Value);
                        }
                        else
                        {
                            cartItem = new CartItem(cartItem.Plu, SPPlu.Value);
                        }
                    }
                    if (cartItem != null)
                    {
                        cartItem.SetStore(theCart.Store.id);
                        OrderBuilderViewModel orderBuilderViewModel = new OrderBuilderViewModel(cartItem.Category, ActiveProducts, cartItem, true);
                        if(orderBuilderViewModel.DealItemId == 0)
                        {
                            // A builder model that comes back without a slot id takes the
                            // requested one, so a later save can find the slot again.
                            orderBuilderViewModel.DealItemId = dealItemId;
                        }
                        var section = orderBuilderViewModel.BuilderSections;
                        if (section != null)
                        {
                            // The model is returned only if at least one of the three builder
                            // sections exists; otherwise the caller gets "No Section Found".
                            if(section.BuilderSection1 != null || section.BuilderSection2 != null || section.BuilderSection3 != null)
                            {
                                return Ok(Response.OnSuccess(orderBuilderViewModel));
                            }
                        }
                        return Ok(Response.OnNotFound("No Section Found"));
                    }
                }
                return Ok(Response.OnNotFound("No Deal Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Converts a posted builder model into a cart item. When dealBuilder is true and a deal is
        /// stored, it replaces the matching slot, syncs the slot's selection lists, saves the cart
        /// and returns the whole deal. With dealBuilder false, nothing is saved and "No Deal Found"
        /// is returned.
        /// </summary>
        [HttpPost]
        [Route("api/DealBuilder/SaveDealitemAndReturn")]
        public IHttpActionResult SaveDealitemAndReturn(OrderBuilderViewModel order, bool dealBuilder = false)
        {
            try
            {
                if (order.Category.Contains("Wing"))
                {
                    // Wing items keep no specialty PLU, so only the base PLU goes into ToItem.
                    order.SPPlu = null;
                }
                // ToItem uses the user's default store, and SetStore then switches the item to the
                // cart's store. StoreDefault must have a value, or .Value throws and the catch
                // reports a failure.
                CartItem cartItem = order.ToItem(CurrentUser.StoreDefault.Value);
                cartItem.SetStore(theCart.Store.id);// Set Store its manadatory to work deal conditions

                if (dealBuilder)
                {
                    DealBuilderViewModel deal = theCart.CurrentDeal;
                    if (deal != null)
                    {
                        var selectedItem = deal.OrderItems.Where(x => x.DealItemId == order.DealItemId).FirstOrDefault();
                        cartItem.DealItemId = order.DealItemId;
                        cartItem.Category = order.Category;
                        var index = deal.OrderItems.IndexOf(selectedItem);
                        deal.OrderItems.Insert(index, cartItem);
                        deal.OrderItems.Remove(selectedItem);
                        var selectedDealItem = deal.Items.Where(x => x.DealItemId == order.DealItemId).FirstOrDefault();
                        selectedDealItem.SPPlu = cartItem.SPPlu;
                        if (selectedDealItem.SpecialtySelection != null)
                        {
                            if (selectedDealItem.SpecialtySelection.Count() > 0)
                            {
                                var defaultSelectedSp = selectedDealItem.SpecialtySelection.Where(p => p.Selected == true).FirstOrDefault();
                                if (defaultSelectedSp != null)
                                {
                                    selectedDealItem.SpecialtySelection.Where(p => p.Selected == true).FirstOrDefault().Selected = false;
                                }
                                // If no specialty option matches the item's SPPlu, for example an
                                // item saved without a specialty, the option matching the base PLU
                                // is selected instead.
                                var selected = selectedDealItem.SpecialtySelection.Where(p => p.Value == cartItem.SPPlu.ToString()).FirstOrDefault();
                                if (selected == null)
                                {
                                    selected = selectedDealItem.SpecialtySelection.Where(p => p.Value == cartItem.Plu.ToString()).FirstOrDefault();
                                }
                                if (selected != null)
                                {
                                    selected.Selected = true;
                                }
                                selectedDealItem.SpecialtySelection = selectedDealItem.SpecialtySelection;
                            }
                        }
                        if (selectedDealItem.SubCategorySelection != null)
                        {
                            if (selectedDealItem.SubCategorySelection.Count() > 0)
                            {
                                var defaultSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Selected == true).FirstOrDefault();
                                if (defaultSubCat != null)
                                {
                                    defaultSubCat.Selected = false;
                                }
                                // Unlike changeSpecialty, the subcategory option here is matched
                                // only by the base PLU.
                                var selectedSubCat = selectedDealItem.SubCategorySelection.Where(p => p.Value == cartItem.Plu.ToString()).FirstOrDefault();
                                if (selectedSubCat != null)
                                {
                                    selectedSubCat.Selected = true;
                                }
                                selectedDealItem.SubCategorySelection = selectedDealItem.SubCategorySelection;
                            }
                        }
                        index = deal.Items.IndexOf(selectedDealItem);
                        deal.Items.Insert(index, selectedDealItem);
                        deal.Items.Remove(selectedDealItem);
                        theCart.Save();
                        // The whole updated deal is returned so the client can redraw every slot
                        // at once.
                        return Ok(Response.OnSuccess(deal));
                    }
                    return Ok(Response.OnNotFound("No Deal Found"));
                }
                return Ok(Response.OnNotFound("No Deal Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// The posted model is ignored and replaced by the deal stored in the cart, so the client
        /// cannot alter the deal's contents here. Each slot item is added to the cart with
        /// MaxCoupons passed as the store's coupon limit. CurrentDeal is not cleared afterwards.
        /// </summary>
        [HttpPost]
        [Route("api/DealBuilder/PostDeal")]
        public IHttpActionResult PostDeal(DealBuilderViewModel model)
        {
            try
            {
                if (theCart.CurrentDeal != null)
                {
                    model = theCart.CurrentDeal;
                }
                else
                {
                    return Ok(Response.OnNotFound("No Deal Found"));
                }
                foreach (var order in model.OrderItems)
                {
                    theCart.AddToCart(order, true, CurrentStore.MaxCoupons);
                }
                return Ok(Response.OnSuccess(model));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
    }
}
