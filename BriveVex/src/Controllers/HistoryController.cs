/*
 * Web API endpoints over the caller's past orders: reading the history view, marking or clearing a
 * favorite and its default flag, and replaying an order into the current cart. Each action loads
 * an OrderHistory by id and acts only when CustomerId matches CurrentUser.id, answering Order Not
 * Found otherwise. All results, exceptions included, go back as HTTP 200 envelopes. ReOrder maps
 * each past item to active products, rebuilds it through OrderBuilderViewModel and adds or updates
 * it in theCart.
 */
using System;
using System.Web.Http;
using BriveVex.Models;
using System.Linq;
using BRASALIX.Models;
using BriveVex.Controllers.Base;

namespace BriveVex.Controllers
{
    public class HistoryController : BaseApiController
    {
        [Route("api/history")]
        [HttpGet]
        public IHttpActionResult Get()
        {
            try
            {
                // StoreDefault.Value throws InvalidOperationException when the user has no default
                // store, and the catch turns that into a failure envelope carrying its message.
                var VM = new HistoryViewModel(CurrentUser.id, CurrentUser.StoreDefault.Value, Franchise.id, ActiveProducts);


                return Ok(Response.OnSuccess(VM));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/history/AddFavorite")]
        [HttpPost]
        public IHttpActionResult AddFavorite(string Name, long orderId)
        {
            try
            {
                OrderHistory OH = Uow.Instance.RepoOf<OrderHistory>()
                    .GetById(orderId);

                if (OH != null && OH.CustomerId == CurrentUser.id)
                {
                    OH.IsFavorite = true;
                    OH.FavoriteName = Name;
                    Uow.Instance.RepoOf<OrderHistory>().Update(OH, true);
                    return Ok(Response.OnSuccess(OH));
                }
                else
                    return Ok(Response.OnNotFound("Order Not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/history/SetFavoriteDefault")]
        [HttpPost]
        public IHttpActionResult SetFavoriteDefault(long id)
        {
            try
            {
                var order = Uow.Instance.RepoOf<OrderHistory>().GetAll()
                    .Where(o => o.id == id).FirstOrDefault();

                if (order != null && order.CustomerId == CurrentUser.id)
                {
                    order.IsFavoriteDefault = true;
                    // Here the update is passed false and followed by an explicit Commit, while
                    // AddFavorite passes true with no Commit.
                    Uow.Instance.RepoOf<OrderHistory>().Update(order, false);
                    Uow.Instance.Commit();
                    return Ok(Response.OnSuccess(order));
                }
                else
                    return Ok(Response.OnNotFound("Order Not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/history/DelFavorite")]
        [HttpPost]
        public IHttpActionResult DelFavorite(int id)
        {
            try
            {
                OrderHistory OH = Uow.Instance.RepoOf<OrderHistory>()
                    .GetById(id);

                if (OH != null && OH.CustomerId == CurrentUser.id)
                {
                    // Unfavoriting also clears IsFavoriteDefault, so the order is not left as the
                    // default favorite.
                    OH.IsFavorite = false;
                    OH.FavoriteName = "";
                    OH.IsFavoriteDefault = false;
                    Uow.Instance.RepoOf<OrderHistory>().Update(OH, true);
                    Uow.Instance.Commit();
                    return Ok(Response.OnSuccess(OH));
                }
                else
                    return Ok(Response.OnNotFound("Order Not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/history/ReOrder")]
        [HttpPost]
        public IHttpActionResult ReOrder(int id, string store="", int ordertypeid = 0)
        {
            try
            {
                var order = Uow.Instance.RepoOf<OrderHistory>()
                    .Get(o => o.id == id, null, "").FirstOrDefault();

                if (order != null && order.CustomerId == CurrentUser.id)
                {

                    // A non-empty store argument overrides the order's own store. A malformed Guid
                    // makes Guid.Parse throw FormatException, which is returned as a failure
                    // envelope.
                    Guid StoreIdForThisReorder = order.StoreId;
                    if (!string.IsNullOrEmpty(store))
                    {
                        StoreIdForThisReorder = Guid.Parse(store);
                    }

                    // The replay goes ahead only in the currently selected store; an order from
                    // store A while the user is in store B fails here with no cart change.
                    if (CurrentStore.id != StoreIdForThisReorder)
                    {
                        return Ok(Response.OnFailure("Please Select You Store"));
                    }

                    // An ordertypeid of 0 means reuse the past order's type, and a type that
                    // differs from the user's is stored on the user before items are built.
                    if (ordertypeid == 0)
                        ordertypeid = order.OrderTypeId;

                    if(CurrentUser.OrderTypeId!=ordertypeid)
                    {
                        CurrentUser.OrderTypeId = ordertypeid;
                        SaveIfAuthUser(CurrentUser);
                    }
                    var vm = new OrderHistoryViewModel(order, ActiveProducts);
                    foreach (var item in vm.OrderItems)
                    {
                        // Items with Plu 814 are skipped entirely, and leftPlu and rightPlu
                        // restart at 0 for each item.
                        if (item != null && item.Plu!=814)
                        {
                            var leftPlu = 0;
                            var rightPlu = 0;
                            foreach (var subItem in item.TotalItems)
                            {
                                
                                // Each lookup wants an active product in the item's category whose
                                // prodType starts with S but is not SC, SB or ST. It tries
                                // SubCategory equal to the sub-item name first, then name equal to
                                // the sub-item name, then name equal to the item name.
                                var prod = ActiveProducts.Where(p => p.Categories.Contains(item.Category) && p.SubCategory == subItem.Name &&
                          (p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST")).FirstOrDefault();

                                if (prod == null)
                                {
                                    prod = ActiveProducts.Where(p => p.Categories.Contains(item.Category) && p.name == subItem.Name &&
                                  (p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST")).FirstOrDefault();
                                }

                                if (prod == null)
                                {
                                    prod = ActiveProducts.Where(p => p.Categories.Contains(item.Category) && p.name == item.Name &&
                                  (p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST")).FirstOrDefault();
                                }

                                // The first sub-item that finds a product sets item.SPPlu and ends
                                // the sub-item loop, so later sub-items are not inspected. The
                                // third lookup ignores the sub-item, so once it fails it fails for
                                // every sub-item.
                                if (prod != null)
                                {
                                    item.SPPlu = prod.plu;
                                    break;
                                }
                                else
                                {
                                    // Sub-items with Plu 817 and 818 hold nested items. Each
                                    // nested item matched by description or name gets that SPPlu,
                                    // and leftPlu or rightPlu keeps the last match.
                                    if (subItem.Plu == 817)
                                    {
                                        foreach (var lsubItem in subItem.Items)
                                        {
                                            prod = ActiveProducts.Where(p => p.Categories.Contains(item.Category) && (p.description == lsubItem.Name || p.name == lsubItem.Name) &&
                                     (p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST")).FirstOrDefault();
                                                if (prod != null)
                                                {
                                                    lsubItem.SPPlu = leftPlu = prod.plu;
                                                }
                                        }
                                    }

                                    if (subItem.Plu == 818)
                                    {
                                        foreach (var rsubItem in subItem.Items)
                                        {
                                            prod = ActiveProducts.Where(p => p.Categories.Contains(item.Category) && (p.description == rsubItem.Name || p.name == rsubItem.Name) &&
                                     (p.prodType != null && p.prodType.StartsWith("S") && p.prodType != "SC" && p.prodType != "SB" && p.prodType != "ST")).FirstOrDefault();
                                                if (prod != null)
                                                {
                                                    rsubItem.SPPlu = rightPlu = prod.plu;
                                                }
                                        }
                                    }
                                }
                            }
                            // The item is set to the past order's store before rebuilding, while
                            // the resulting cart item is later set to the cart's store.
                            item.SetStore(order.StoreId, false);
                            var pizzaVm = new OrderBuilderViewModel(item.Category, ActiveProducts, item, true);
                            // The three SPPlu fields are set only when both sides matched the same
                            // product. Left 1200 and right 1200 sets all three to 1200; 1200 and
                            // 1300, or a side left at 0, sets none.
                            if (rightPlu != 0 && leftPlu != 0 && rightPlu == leftPlu)
                            {
                                
                                    pizzaVm.SPPlu = leftPlu;
                                    pizzaVm.LSPPlu = leftPlu;
                                    pizzaVm.RSPPlu = rightPlu;
                                
                            }
                            var cartItem = pizzaVm.ToItem(CurrentUser.StoreDefault.Value);
                            cartItem.SetStore(theCart.Store.id, true, CurrentUser.OrderTypeId);

                            // Items priced at zero or less in the current store are dropped
                            // silently. An item carrying an ItemId updates its cart line and
                            // others are added, both under the store's MaxCoupons limit.
                            if (cartItem.UnitPrice>0)
                            {
                                 if (pizzaVm.ItemId != Guid.Empty)
                                    {
                                        theCart.Update(cartItem, this.CurrentStore.MaxCoupons);
                                    }
                                    else
                                    {
                                        theCart.AddToCart(cartItem, false, this.CurrentStore.MaxCoupons);
                                    }
                            }
                        }
                    }

                    // Success depends only on the history having items, not on any being added, so
                    // a reorder whose items all priced at zero still reports Order Complete.
                    if (vm.OrderItems.Any())
                    {
                        return Ok(Response.OnSuccess("Order Complete"));
                    }
                    else
                        return Ok(Response.OnFailure("Order not Found"));
                }
                else
                    return Ok(Response.OnFailure("Order not Found"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }
    }
}
