/*
 * Serves the order-builder screens as Web API actions that read and change the shared cart
 * (theCart) and read the store, user and product list (CurrentStore, CurrentUser, ActiveProducts)
 * from the base controller. The GET actions build an editor model for a new or existing item, list
 * the sizes a product family offers, or price an item. The POST actions turn a submitted editor
 * model back into a cart item and add, update or swap it into the current deal. Every action
 * catches any exception and still answers with Ok, so success or failure is carried only in the
 * Response wrapper and not in the HTTP status.
 */
using BriveVex.Controllers.Base;
using BriveVex.Models;
using BRASALIX.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using SelectListItem = System.Web.Mvc.SelectListItem;

namespace BriveVex.Controllers
{
    public class OrderBuilderController : BaseApiController
    {
        /// <summary>
        /// Builds the editor model for a product. With only id the item is CartItem(id); with id
        /// and basePlu it is CartItem(basePlu, id). With no id, even if basePlu is given, an empty
        /// CartItem is used and the category argument decides what is shown.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Index(string category, int? id, int? basePlu, int? qty, bool IsAutoOrder = false, string dbTabId = "")
        {
            try
            {


                // Starts from an empty item so the later property reads and SetStore have an
                // object even when no id is given.
                var theItem = new CartItem();
                // This default is used only when the item has no Category of its own, because the
                // model constructor below prefers theItem.Category.
                if (category == null)
                    category = "Pizza";

                if (id.HasValue && !basePlu.HasValue)
                {
                    theItem = new CartItem(id.Value);

                }
                if (id.HasValue && basePlu.HasValue)
                {
                    theItem = new CartItem(basePlu.Value, id.Value);
                }
                bool ispickup = false;
                // Any dbTabId other than the empty default marks the order as pickup, and that
                // includes an explicit null.
                if (dbTabId != "")
                {
                    ispickup = true;
                }
                // The item is tied to the current store before the quantity and model are set, so
                // the model sees store-specific data.
                if (theItem != null)
                    theItem.SetStore(CurrentStore.id);

                if (qty.HasValue)
                    theItem.Qty = qty.Value;

                var model = new OrderBuilderViewModel(!string.IsNullOrEmpty(theItem.Category) ? theItem.Category : category, ActiveProducts, theItem, ispickup);
                model.IsShowQty = theItem.Product.ShowQty;
                model.AutoOrder = IsAutoOrder;

                // The sides allowance grows with quantity, e.g. a model limit of 2 with Qty 3
                // gives 6.
                model.SidesLimit = model.SidesLimit * theItem.Qty;

                return Ok(Response.OnSuccess(model));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Turns the submitted model into a cart item. An ItemId other than Guid.Empty updates that
        /// cart line; otherwise the item is added. With dealBuilder set, the item also replaces its
        /// slot in the cart's current deal.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Index(OrderBuilderViewModel order, bool dealBuilder = false)
        {
            try
            {
                // Any category containing "Wing" has its specialty PLU cleared before conversion,
                // so wing items never carry one.
                if (order.Category.Contains("Wing"))
                {
                    order.SPPlu = null;
                }

                // The item is converted against the current store, then rescoped to the cart's
                // store, which is the one used for pricing in the cart.
                var newItem = order.ToItem(CurrentStore.id);
                newItem.SetStore(theCart.Store.id);
                if (dealBuilder)
                {
                    var currentDeal = theCart.CurrentDeal;
                    if (currentDeal != null)
                    {
                        // The deal slot is matched by DealItemId. The new item inherits that id
                        // and the submitted category, so it stays attached to the same slot.
                        var orderItem = currentDeal.OrderItems.Where(x => x.DealItemId == order.DealItemId).FirstOrDefault();
                        newItem.DealItemId = order.DealItemId;
                        newItem.Category = order.Category;
                        // The new item is inserted at the old entry's position before the old
                        // entry is removed, so the deal's item order stays the same.
                        var index = currentDeal.OrderItems.IndexOf(orderItem);
                        currentDeal.OrderItems.Insert(index, newItem);
                        currentDeal.OrderItems.Remove(orderItem);
                        // The deal's selection lists are synced so that reopening the deal shows
                        // the choice just made.
                        var dealItem = currentDeal.Items.Where(x => x.DealItemId == order.DealItemId).FirstOrDefault();
                        dealItem.SPPlu = newItem.SPPlu;
                        if (dealItem.SpecialtySelection != null && dealItem.SpecialtySelection.Count() > 0)
                        {
                            // Only the first selected option is cleared before the new option is
                            // marked.
                            if (dealItem.SpecialtySelection.Where(p => p.Selected).FirstOrDefault() != null)
                            {
                                dealItem.SpecialtySelection.Where(p => p.Selected).FirstOrDefault().Selected = false;
                            }
                            // The specialty option is chosen by matching its value to SPPlu,
                            // falling back to the item's Plu when no specialty matches.
                            var selectedItem = dealItem.SpecialtySelection.Where(p => p.Value == newItem.SPPlu.ToString()).FirstOrDefault();
                            if (selectedItem == null)
                                selectedItem = dealItem.SpecialtySelection.Where(p => p.Value == newItem.Plu.ToString()).FirstOrDefault();
                            if (selectedItem != null)
                                selectedItem.Selected = true;
                            dealItem.SpecialtySelection = dealItem.SpecialtySelection;
                        }
                        if (dealItem.SubCategorySelection != null && dealItem.SubCategorySelection.Count() > 0)
                        {

                            // The subcategory choice is matched only on the item's Plu.
                            var defaultSubCategory = dealItem.SubCategorySelection.Where(p => p.Selected).FirstOrDefault();
                            if (defaultSubCategory != null)
                            {
                                defaultSubCategory.Selected = false;
                            }
                            var selectedSubCategory = dealItem.SubCategorySelection.Where(p => p.Value == newItem.Plu.ToString()).FirstOrDefault();
                            if (selectedSubCategory != null)
                                selectedSubCategory.Selected = true;

                            dealItem.SubCategorySelection = dealItem.SubCategorySelection;
                        }
                    }
                }
                if (order.ItemId != Guid.Empty)
                    theCart.Update(newItem, CurrentStore.MaxCoupons);
                else
                    theCart.AddToCart(newItem, dealBuilder, CurrentStore.MaxCoupons);
                // The whole cart is returned so the client can redraw totals and lines.
                return Ok(Response.OnSuccess(theCart));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Update Item Quantity
        /// </summary>
        /// <param name="orderModel"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/OrderBuilder/UpdateQuantity")]
        public IHttpActionResult UpdateQuantity(OrderBuilderViewModel orderModel)
        {
            // Finds the cart line by the Id of the converted model and sets its quantity.
            // Specialty items (SPPlu above 0) go through a round trip via a rebuilt editor model.
            // Other items are updated in place.
            try
            {
                var orderItem = orderModel.ToItem(CurrentStore.id);

                var theItem = theCart.Items.Find(i => i.Id.Equals(orderItem.Id));

                if (theItem != null && theItem.SPPlu > 0)
                {

                    theItem.Qty = orderItem.Qty;
                    // The cap applies only to specialty items, e.g. a request for 12 stores 10.
                    // Non-specialty lines take the quantity as sent.
                    if (theItem.Qty > 10)
                    {
                        theItem.Qty = 10;
                    }
                    theItem.SetStore(theCart.Store.id, true, theCart.OrderTypeId);
                    // Rebuilding the model from the rescoped item and converting it back gives the
                    // item that Update receives. The conversion here uses the user's default
                    // store, not CurrentStore.
                    var model = new OrderBuilderViewModel(theItem.Category, ActiveProducts, theItem, false);
                    var newItem = model.ToItem(CurrentUser.StoreDefault.Value);
                    theCart.Update(newItem, CurrentStore.MaxCoupons);
                }
                else
                {
                    var newCartItem = new CartItem(theItem.Plu, theCart.Store.id) { Modifier = theItem.Modifier };
                    newCartItem.Qty = orderItem.Qty;
                    theItem.Qty = orderItem.Qty;
                    // The stored sold price is cleared before the item is rescoped and passed to
                    // Update with a coupon limit of 0.
                    theItem.SoldPrice = null;
                    theItem.SetStore(theCart.Store.id, true, theCart.OrderTypeId);
                    theCart.Update(theItem, 0);
                }
                return Ok(Response.OnSuccess(theCart));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Change
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/OrderBuilder/Change")]
        public IHttpActionResult Change(Guid id)
        {
            try
            {
                // SingleOrDefault throws when two lines share the Id, and that exception becomes a
                // failure response. A missing Id gives OnNotFound.
                var orderItem = theCart.Items.SingleOrDefault(i => i.Id == id);
                OrderBuilderViewModel model = null;
                if (orderItem != null)
                {
                    orderItem.SetStore(theCart.Store.id);
                    model = new OrderBuilderViewModel(orderItem.Category, ActiveProducts, orderItem, false);
                    // When both halves carry the same specialty PLU, the model is shown as a whole
                    // specialty item, e.g. LSPPlu 7 and RSPPlu 7 set SPPlu to 7.
                    if (model.LSPPlu != null && model.RSPPlu != null && model.LSPPlu == model.RSPPlu)
                    {
                        model.SPPlu = model.LSPPlu;
                    }
                    return Ok(Response.OnSuccess(model));
                }
                else
                {
                    return Ok(Response.OnNotFound("Item Not Found"));
                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Returns the sizes available for a comma-separated category list, plus a default size
        /// value. When a specialty name is given (outside "Sub" and wing categories), sizes come
        /// from products whose size also exists for that specialty. Otherwise sizes come from
        /// products whose SubCategory equals crust.
        /// </summary>
        [HttpGet]
        [Route("api/OrderBuilder/SPSizes")]
        public IHttpActionResult SPSizes(string category, string crust, string size, string spName = "")
        {
            try
            {
                var ctgories = category.Split(',');
                // Because && binds tighter than ||, any product in the CalzoneMenu category passes
                // whatever its prodType. Other products need a prodType starting with "P" other
                // than "P1" and "P2".
                IQueryable<Product> products = ActiveProducts.Where(p => p.prodType != null
                && p.prodType.StartsWith("P")
                && p.prodType != "P1" && p.prodType != "P2" || p.Categories.Contains(ProductCategory.CalzoneMenu.ToString()));

                // Each listed category narrows the query further, so "Pizza,SP" keeps only
                // products in both categories.
                foreach (var orderCategory in ctgories)
                {
                    products = products.Where(p => p.Categories.Contains(orderCategory));
                }
                List<SelectListItem> sizeslist;
                if (spName != "" && category != "Sub" && !category.Contains("Wing"))
                {
                    sizeslist = new List<SelectListItem>();
                    foreach (var p in products)
                    {
                        // The ",SP" marker is removed before matching against the specialty's
                        // categories, e.g. "Pizza,SP" becomes "Pizza". Repeating this on later
                        // passes changes nothing.
                        category = category.Replace(",SP", "");
                        if (crust != "undefined" && !string.IsNullOrEmpty(crust))
                        {
                            // The crust test is on the candidate p, not on the specialty product
                            // o. Each size text is listed once, taking the PLU of the first
                            // product seen with that size.
                            if (ActiveProducts.Any(o => o.Categories.Contains(category) && p.SubCategory == crust && o.name == spName && o.Size == p.Size) && !string.IsNullOrEmpty(p.Size) && !sizeslist.Any(s => s.Text == p.Size))
                            {
                                sizeslist.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.Size });
                            }
                        }
                        else if (ActiveProducts.Any(o => o.Categories.Contains(category) && o.name == spName && o.Size == p.Size) && !string.IsNullOrEmpty(p.Size) && !sizeslist.Any(s => s.Text == p.Size))
                        {
                            sizeslist.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.Size });
                        }
                    }
                }
                else
                {
                    // Only in this branch is an entry preselected, namely the one whose Size
                    // equals the size argument.
                    var filteredList = products.Where(p => !string.IsNullOrEmpty(p.Size) && p.SubCategory == crust).ToList();
                    sizeslist = filteredList.Select(l => new SelectListItem { Value = l.plu.ToString(), Text = l.Size, Selected = l.Size == size })
                    .ToList();
                }
                // The default is chosen in this order: the selected entry, then the entry with
                // text Large-14", then the first entry, then "". In the specialty branch nothing
                // is preselected, so the search starts at Large-14".
                var res = sizeslist.Where(x => x.Selected).FirstOrDefault();
                if (res == null)
                    res = sizeslist.Where(x => x.Text == "Large-14\"").FirstOrDefault();

                ItemSizesModel itemSizesModel = new ItemSizesModel();
                itemSizesModel.SizeSelection = sizeslist;
                // Size holds the chosen entry's PLU value, not its size text.
                itemSizesModel.Size = res != null ? res.Value : sizeslist.Count > 0 ? sizeslist.FirstOrDefault().Value : "";
                return Ok(Response.OnSuccess(itemSizesModel));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// Sizes
        /// </summary>
        /// <param name="category"></param>
        /// <param name="crust"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/OrderBuilder/Sizes")]
        public IHttpActionResult Sizes(string category, string crust, string spName = "")
        {
            try
            {
                var ctgories = category.Split(',');
                IQueryable<Product> products = ActiveProducts.Where(p => p.prodType != null
                && p.prodType.StartsWith("P")
                && p.prodType != "P1" && p.prodType != "P2" || p.Categories.Contains(ProductCategory.CalzoneMenu.ToString()));

                foreach (var orderCategory in ctgories)
                {
                    products = products.Where(p => p.Categories.Contains(orderCategory));
                }

                List<SelectListItem> sizeslist;
                if (spName != "" && category != "Sub" && !category.Contains("Wing"))
                {
                    sizeslist = new List<SelectListItem>();
                    foreach (var p in products)
                    {
                        category = category.Replace(",SP", "");
                        if (crust != "undefined" && !string.IsNullOrEmpty(crust))
                        {
                            if (ActiveProducts.Any(o => o.Categories.Contains(category) && p.SubCategory == crust && o.name == spName && o.Size == p.Size) && !string.IsNullOrEmpty(p.Size) && !sizeslist.Any(s => s.Text == p.Size))
                            {
                                sizeslist.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.Size });
                            }
                        }
                        else
                        if (ActiveProducts.Any(o => o.Categories.Contains(category) && o.name == spName && o.Size == p.Size) && !string.IsNullOrEmpty(p.Size) && !sizeslist.Any(s => s.Text == p.Size))
                        {
                            sizeslist.Add(new SelectListItem { Value = p.plu.ToString(), Text = p.Size });
                        }
                    }
                }
                else
                {
                    var filteredList = products.Where(p => !string.IsNullOrEmpty(p.Size) && p.SubCategory == crust)
                    .ToList();
                    sizeslist = filteredList.Select(l => new SelectListItem { Value = l.plu.ToString(), Text = l.Size })
                    .ToList();
                }
                return Ok(Response.OnSuccess(sizeslist));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
        /// <summary>
        /// Price
        /// </summary>
        /// <param name="id"></param>
        /// <param name="basePlu"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/OrderBuilder/Price")]
        public IHttpActionResult Prices(int id, int basePlu)
        {
            try
            {
                var theItem = new CartItem();
                if (basePlu == 0)
                {
                    theItem = new CartItem(id);
                }
                if (id == 0 && basePlu > 0)
                {
                    theItem = new CartItem(basePlu);
                }
                if (id > 0 && basePlu > 0)
                {
                    theItem = new CartItem(basePlu, id);
                }
                theItem.SetStore(CurrentUser.StoreDefault.Value, true, CurrentUser.OrderTypeId);
                // The item's SubTotal, computed after SetStore, is the only value returned.
                var subTotal = theItem.SubTotal;
                return Ok(Response.OnSuccess(subTotal));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

    }
}
