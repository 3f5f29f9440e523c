/*
 * Web API endpoints for placing orders: e-gift card issue and recharge, event merchandise, and the
 * regular cart checkout, plus helpers for saved cards, event time slots and payment option lists.
 * Each purchase flow has a GET that builds a cart for the resolved user and returns it with a
 * CheckOutVM of payment options. It also has a POST that fills a ShoppingCart from the posted
 * model, flags the card service fee and calls Checkout; when that returns a positive order id, it
 * sends mail and a push notification and reloads the saved Check for the reply. The gift card and
 * merch flows use the store named by AppSettings.GCStoreNumber, while CheckOut works on the base
 * controller's CurrentUser, CurrentStore and theCart. Gift card issue reserves unsold cards by
 * setting IsLocked under a process-wide lock, and unlocks them again on every failure path that
 * follows the reservation.
 */
using BriveVex.Models;
using BRASALIX.Models;
using BRASALIX.Utility;
using BRASALIX.Utility.Payment;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Web.Utility;

namespace BriveVex.Controllers
{
    /// <summary>
    /// Actions mostly answer with Ok wrapping Response.OnSuccess, OnFailure or OnNotFound, so
    /// callers read the outcome from the body rather than the HTTP status; the exceptions are the
    /// redirect BadRequest in the CheckOut POST, the Json popup passed straight back from
    /// DuplicateCheck in the merch POST, and the bare Ok results of the mailer actions.
    /// </summary>
    public class OrderController : BriveVex.Controllers.Base.BaseApiController
    {
        /// <summary>
        /// Static, so every controller instance in the process shares this one object; it
        /// serialises the select-and-mark step of gift card reservation so two concurrent issue
        /// requests handled here cannot pick the same unlocked cards.
        /// </summary>
        private static readonly object giftCardLock = new object();

        /// <summary>
        /// Builds an empty gift card cart for the token's user, or for a fresh guest id when the
        /// token resolves to no profile, and returns it with payment options, the denomination list
        /// and a delivery charge. No card is reserved here; reservation happens in the POST.
        /// </summary>
        [Route("api/Order/GiftCard")]
        [HttpGet]
        public IHttpActionResult GiftCard(string access_token)
        {

            try
            {


                Store Store = null;
                // Counts unsold cards, locked ones included, only to decide whether to answer out
                // of stock before doing any other work.
                var lstCodes = Uow.Instance.RepoOf<GiftCards>().Get(null).Where(w => w.IsSold == false).ToList();
                if (lstCodes.Count == 0)
                {
                    return Ok(Response.OnNotFound("Out of stock"));
                }

                // Gift card orders always use the configured GCStoreNumber store rather than the
                // user's default store; if no store has that id, Store is null and reading
                // Store.id throws into the catch, which returns the exception message.
                Store = Uow.Instance.RepoOf<Store>().GetById(BRASALIX.Models.AppSettings.GCStoreNumber);

                var SId = Store.id;


                UserProfile CurrentUser = new UserProfile();
                var userProfile = Common.GetUserProfileByToken(access_token);
                // An empty or unknown token still yields a usable user: a new UserProfile with a
                // random id, so the gift card page can be built for a guest.
                if (userProfile != null) { CurrentUser = userProfile; }
                else { CurrentUser.id = Guid.NewGuid(); }
                // StoreDefault and OrderTypeId are set on the profile before it is handed to the
                // ShoppingCart constructor on the next lines.
                CurrentUser.StoreDefault = SId;
                CurrentUser.OrderTypeId = 2;

                var theCart = new BriveVex.Models.ShoppingCart(CurrentUser);
                theCart.ShippingAddress = null;

                Decimal GCShippingPLUAmount = 0;

                // Looks up PLU 1146 for this store; when the store has no price row for it, the
                // delivery charge stays 0.
                var shippingProduct = Uow.Instance.RepoOf<BRASALIX.Models.ProductPrice>().Get().Where(w => w.storeId == SId && w.plu == 1146).FirstOrDefault();
                GCShippingPLUAmount = shippingProduct != null ? shippingProduct.price : 0;

                // Set explicitly, so PreparePaymentMethod takes its first branch, which never
                // returns null; the error check below is the one that can fire here, when the
                // store lacks either key.
                theCart.PaymentMethod = "Heartland";

                //Preparing PaymentMethod HerdLand paymenty pr clearent
                var PaymentToken = PreparePaymentMethod(theCart);
                if (PaymentToken == null)
                {
                    return Ok(Response.OnFailure("System Payment Error"));
                }

                if (!String.IsNullOrEmpty(PaymentToken.Error))
                {
                    return Ok(Response.OnFailure(PaymentToken.Error));
                }



                List<UserPaymentToken> lstPaymentToken = GetUserPaymentToken();

                // Both requirements default to true; only an explicit store value can switch
                // either off.
                bool require_cvv = true;
                bool require_zip = true;

                if (Store.RequireCVV.HasValue) require_cvv = Store.RequireCVV.Value;
                if (Store.RequireZip.HasValue) require_zip = Store.RequireZip.Value;

                // Seeds one credit card payment for the full cart total, so the client form starts
                // with a payment row that already carries the store's CVV and ZIP requirements.
                theCart.Payments.Add(new Models.Payment()
                {
                    PaymentType = PaymentTypes.CreditCard,
                    Amount =theCart.Total,
                    IsCVV = require_cvv ? true : false,
                    IsZip = require_zip ? true : false,
                });

                // AllowTip is passed as "none", so the gift card checkout view model always has
                // AllowTIp false.
                var checkOutVM = ManagePaymentType(Store, "none");
                var giftViewModel = new GiftViewModel();
               
                //Adding DeliveryChrages
                giftViewModel.DeliveryCharges = GCShippingPLUAmount;
                // Promotion opt-in is pre-set to true on the guest info returned to the client.
                theCart.GuestInfo.PromotionOptIn = true;
                //adding Denomination
                giftViewModel.GiftCardDenomination = Uow.Instance.RepoOf<BRASALIX.Models.GiftCardDenomination>().GetAll().OrderBy(o => o.Amount).ToList();

                // The gift view model travels inside the cart, next to the CheckOutVM in the
                // anonymous reply object.
                theCart.GiftCard = giftViewModel;
                var data = new
                {
                    Cart = theCart,
                    CheckOut = checkOutVM
                };
                return Ok(Response.OnSuccess(data));
            }
            catch (Exception cc)
            {
                return Ok(Response.OnFailure(cc.Message));
            }



        }

        /// <summary>
        /// ChoiceId picks the flow: 1 issues new e-gift cards by reserving stock; any other value
        /// looks up the recharge product, and only 2 adds a recharge line. The cart is built fresh
        /// from the posted model, checked out, and on success mails and a notification go out and
        /// the saved order is returned.
        /// </summary>
        [Route("api/Order/GiftCard")]
        [HttpPost]
        public async Task<IHttpActionResult> GiftCard(CompleteOrderViewModel OrderViewModel, string access_token, string FirebaseToken, bool EmailClubOptIn = false, bool PromotionOptIn = false, bool IsGiftCard = false, short ChoiceId = 1)
        {
            // Declared outside the try so both the failure paths and the catch can unlock whatever
            // was reserved; it stays empty for recharges, so ReleaseGiftCards then does nothing.
            List<GiftCards> lstCodes = new List<GiftCards>();
            try
            {


                if (ChoiceId == 1)
                {
                    // Quantity is how many distinct cards to reserve in the issue flow; in the
                    // recharge flow it becomes the line quantity instead.
                    var Quantity = OrderViewModel.GiftViewModel.Quantity;

                    lock (giftCardLock)
                    {
                        // Under the lock, takes the lowest-Id cards that are unsold and not locked
                        // (a null IsLocked counts as unlocked), up to Quantity, marks each locked
                        // with a deferred update and commits once. Quantity 3 with only two free
                        // cards reserves those two and the order carries on for two cards.
                        lstCodes = Uow.Instance.RepoOf<GiftCards>().Get(null).Where(w => w.IsSold == false && w.IsLocked != true).OrderBy(o => o.Id).Take(Quantity).ToList();
                        foreach (var lc in lstCodes)
                        {
                            lc.IsLocked = true;
                            Uow.Instance.RepoOf<GiftCards>().Update(lc, false);
                        }

                        Uow.Instance.Commit();
                    }

                    // Checked after leaving the lock; with nothing reserved there is nothing to
                    // release.
                    if (lstCodes.Count() == 0)
                    {
                        return Ok(Response.OnNotFound("Out of stock."));
                    }

                }

                // Both issue and recharge run against the configured GCStoreNumber store.
                var Store = Uow.Instance.RepoOf<Store>().GetById(BRASALIX.Models.AppSettings.GCStoreNumber);

                if (OrderViewModel.GuestInfo != null)
                {
                    // A guest order always gets a new guest id here, replacing any id the client
                    // posted.
                    OrderViewModel.GuestInfo.UserId = Guid.NewGuid();
                }

                UserProfile CurrentUser = new UserProfile();
                var userProfile = Common.GetUserProfileByToken(access_token);
                // With no profile, the user id becomes the guest id just assigned; if the request
                // also carries no GuestInfo, this dereference throws and the catch releases the
                // reserved cards and returns the message.
                if (userProfile != null) { CurrentUser = userProfile; }
                else { CurrentUser.id = OrderViewModel.GuestInfo.UserId; }
                CurrentUser.OrderTypeId = 2;
                CurrentUser.StoreDefault = Store.id;


                int plu = 0;

                if (ChoiceId == 1)
                {

                    // Picks the lowest-numbered active online product with the e-gift card
                    // category and subcategory "Issue" at this store; its PLU is used for every
                    // issued card line.
                    var PluDetail = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStore(Store, true, true).Where(p => p.online_active == true && p.Category == ProductCategory._eGiftCard.ToString() && p.SubCategory == "Issue").OrderBy(p => p.plu).FirstOrDefault();

                    // Reserved cards are unlocked before returning, otherwise they would stay
                    // locked and invisible to later reservations.
                    if (PluDetail == null) { ReleaseGiftCards(lstCodes); return Ok(Response.OnNotFound("No product found.")); }
                    plu = PluDetail.plu;
                }
                else
                {
                    // The recharge path uses subcategory "Recharge" and reserved nothing, so it
                    // returns without releasing.
                    var PluDetail = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStore(Store, true, true).Where(p => p.online_active == true && p.Category == ProductCategory._eGiftCard.ToString() && p.SubCategory == "Recharge").OrderBy(p => p.plu).FirstOrDefault();

                    if (PluDetail == null) { return Ok(Response.OnNotFound("No product found.")); }
                    plu = PluDetail.plu;

                }

                decimal Amount = OrderViewModel.GiftViewModel.SoldPrice;

                // This local cart is built from the resolved profile and shadows the base
                // controller's theCart within this method.
                var theCart = new BriveVex.Models.ShoppingCart(CurrentUser);
                // Reserved cards are attached to the cart and saved before any lines are added;
                // for recharges the list is empty.
                theCart.GiftCards = lstCodes;
                theCart.Save();

                if (ChoiceId == 1)
                {
                    // One line per reserved card with Qty 1, priced at GiftViewModel.Amount and
                    // labelled with that card's number, so three reserved cards at 25 give three
                    // lines of 25 each.
                    foreach (var citem in lstCodes)
                    {
                        CartItem cartItem = new CartItem(plu);
                        cartItem.Modifier = "E-Gift Card " + citem.CardNumber;
                        cartItem.SoldPrice = OrderViewModel.GiftViewModel.Amount;
                        cartItem.Qty = 1;
                        cartItem.DefaultPrice = OrderViewModel.GiftViewModel.Amount;
                        theCart.AddToCart(cartItem);
                    }
                }
                else  if (ChoiceId == 2)
                {
                    // A recharge is a single line labelled with the posted card number, whose Qty
                    // is the posted Quantity and whose unit and sold price are
                    // GiftViewModel.Amount.
                    CartItem cartItem = new CartItem(plu);
                    cartItem.Modifier = "Gift Card Recharge " + OrderViewModel.GiftViewModel.CardNumber;
                    cartItem.SoldPrice = OrderViewModel.GiftViewModel.Amount;
                    cartItem.Qty = OrderViewModel.GiftViewModel.Quantity;
                    cartItem.DefaultPrice = OrderViewModel.GiftViewModel.Amount; 
                    theCart.AddToCart(cartItem);
                }

                if(ChoiceId == 1 && theCart.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    var CartItemService = new CartItem(1146, theCart.Store.id);
                    if (theCart.Store != null)
                    {
                        CartItemService.SoldPrice = null;
                        CartItemService.SetStore(theCart.Store.id, true, null);

                    }
                }

                #region DataMapping
                // The posted payments replace whatever payments the cart held; the fee test below
                // reads payment[0], so an empty list throws there and lands in the catch.
                var payment = OrderViewModel.Payments;
                string xmlBefore = "";

                theCart.Payments = payment;

                theCart.GuestInfo = OrderViewModel.GuestInfo;
                // When the store neither shows a billing address nor uses hosted payment, billing
                // address entries for the first two payments are removed from ModelState.
                if (theCart.Store.ShowBillingAddress != "Yes" && theCart.Store.PaymentMethod != "HostedPayment")
                {
                    for (int i = 0; i < 2; i++)
                    {
                        string d = "Payments[" + i.ToString() + "].BillingAddress";
                        if (ModelState.Keys.Contains(d))
                        {
                            ModelState.Remove("Payments[" + i.ToString() + "].BillingAddress");
                        }
                    }
                }
                //if giftCard is not present then apply servicefeeModule. GitCard is not subject to ServicefeeModule
                if (theCart.Store.CCServiceFee > 0 && payment[0].PaymentType != PaymentTypes.GiftCard && payment[0].PaymentType != PaymentTypes.Cash)
                {
                    // Only the first payment decides the fee: the flag is set when the store's
                    // CCServiceFee is positive and payment[0] is neither gift card nor cash.
                    theCart.ApplyServiceFee = true;
                }
                // Saved again so the fee flag is stored on the cart before Checkout runs.
                theCart.Save();

                xmlBefore = SerializerHelper.ToXml(theCart);
                var clientIP = Common.GetClientIp(Request);
                var headerValue = Request.Headers.UserAgent.ToString();

                // Checkout returns the new order id; 0 or less means no order was placed, and any
                // reason is expected in the payments' Error fields.
                var orderId = theCart.Checkout(clientIP, headerValue, theCart.Store.CheckStore, false);

                #endregion
                if (orderId > 0)
                {
                    // Both mail helpers trace and swallow their own exceptions, so a mail problem
                    // does not turn a placed order into a failure; the issuance helper sends one
                    // mail per reserved card.
                    SendConfirmationEmail(orderId);
                    SendGiftCardIssuanceEmail(orderId, lstCodes);

                    // Reloads the persisted check with customer, medias, order type and store so
                    // OrderViewModel is built from what was saved.
                    var lstOrder = Uow.Instance.RepoOf<Check>().GetAll().Where(S => S.id == orderId).Include(x => x.Customer).Include(S => S.Medias).Include(S => S.OrderType).Include(S => S.Store).FirstOrDefault();

                    var model = new OrderViewModel(lstOrder);
                    model.OrderCategory = OrderCategory.G;

                    // The type test is false for null and for any collection that is not a
                    // List<CheckMedia>; only then is Medias copied, and only the first media gets
                    // its MediaType loaded.
                    if (lstOrder.Medias is List<CheckMedia> && lstOrder.Medias != null)
                    {
                        model.Medias = lstOrder.Medias.ToList();
                        if (model.Medias.Count > 0)
                        {
                            model.Medias.FirstOrDefault().MediaType = Uow.Instance.RepoOf<MediaType>().GetById(lstOrder.Medias.FirstOrDefault().MediaId);

                        }
                    }

                    // The notification is awaited inside the try, so an exception from it is
                    // handled by the catch below like any other.
                    await FirebaseNotification.NotficationtoUser(orderId, base.CurrentUser.id.ToString(), FireBaseNotificationEnum.OrderConfirmation, Franchise.brandname.ToLower());

                    var data = new
                    {
                        OrderId = orderId,
                        OrderViewModel = model,
                        ShoppinCart = base.theCart
                    };

                    return Ok(Response.OnSuccess(data));
                }
                // No order id came back, so reserved cards are unlocked before picking the error
                // text.
                ReleaseGiftCards(lstCodes);
                // Payment errors win over the generic message; null errors join as empty entries,
                // so errors "Declined" and null give "Declined, ".
                if (theCart.Payments.Any(p => p.Error != null)) {
                    string ResponseMessage = string.Join(", ", theCart.Payments.Select(s => s.Error).ToList());
                    return Ok(Response.OnFailure(ResponseMessage));
                }

                return Ok(Response.OnFailure("Order Processing in uncomplete, Please try again"));
            }
            catch (Exception ex)
            {
                ReleaseGiftCards(lstCodes);
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Clears IsLocked on each card and saves each one at once with Update(..., true), outside
        /// giftCardLock; cards stay unsold so later reservations can pick them again, and an empty
        /// list does nothing.
        /// </summary>
        private void ReleaseGiftCards(List<GiftCards> giftCards)
        {
            foreach (var lc in giftCards)
            {
                lc.IsLocked = false;
                Uow.Instance.RepoOf<GiftCards>().Update(lc, true);
            }
        }


        /// <summary>
        /// id is the event name. Checks that the event exists for this franchise and that today
        /// lies between its start and end dates, then builds a cart, a payment row and checkout
        /// options for the configured store.
        /// </summary>
        [Route("api/Order/Merch")]
        [HttpGet]
        public IHttpActionResult Merch(string id, string access_token = "")
        {

            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    return Ok(Response.OnFailure("Sorry Invalid Id For Event"));
                }

                string category = string.Empty;
                var OrderType = 2;

                var Ids = Franchise.id.ToString();
                // The franchise id is turned into a string and back into a Guid for
                // GetByEventName.
                var ev = Uow.Instance.Repo<EventsRepository>().GetByEventName(new System.Guid(Ids), id);
                if (ev == null)
                {
                    return Ok(Response.OnFailure("NoEventExists"));
                }
                else
                {
                    //check Event date
                    string eventmsg = "";
                    // Only dates are compared, so the whole start day and the whole end day both
                    // count as open.
                    if (System.DateTime.Now.Date < ev.StartDate.Date)
                    {
                        eventmsg = "Event has not started yet! " + Environment.NewLine + " Sorry, " + ev.EventTitle + " will be available between " + ev.StartDate.ToShortDateString() + " and " + ev.EndDate.ToShortDateString() + "";
                        return Ok(Response.OnFailure(eventmsg));
                    }
                    if (System.DateTime.Now.Date > ev.EndDate.Date)
                    {
                        eventmsg = "Event has been expired " + Environment.NewLine + "  Sorry, " + ev.EventTitle + " was available between " + ev.StartDate.ToShortDateString() + " and " + ev.EndDate.ToShortDateString() + "";
                        return Ok(Response.OnFailure(eventmsg));
                    }

                    Store Store = null;
                    // Store stays null when GCStoreNumber is empty; Store.id below then throws and
                    // the catch returns the message.
                    if (!string.IsNullOrEmpty(BRASALIX.Models.AppSettings.GCStoreNumber))
                    {
                        Store = Uow.Instance.RepoOf<Store>().GetById(BRASALIX.Models.AppSettings.GCStoreNumber);
                    }


                    // From here the event comes from MerchViewModel, and its OrderTypeId becomes
                    // the profile's order type.
                    var merch = new MerchViewModel(Store, id);
                    ev = merch.Event;
                    var SId = Store.id;
                    OrderType = ev.OrderTypeId;


                    UserProfile CurrentUser = new UserProfile();
                    var userProfile = Common.GetUserProfileByToken(access_token);
                    if (userProfile != null) { CurrentUser = userProfile; }
                    else { CurrentUser.id = Guid.NewGuid(); }
                    CurrentUser.StoreDefault = SId;
                    CurrentUser.OrderTypeId = OrderType; 

                    var theCart = new BriveVex.Models.ShoppingCart(CurrentUser);

                    var list = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStore(Store, true, true).Where(p => p.online_active == true && p.Category.Trim().ToLower() == category.Trim().ToLower()).OrderBy(p => p.online_sort).ToList();

                    // A shipping address with only Country "US" is put on the cart before payment
                    // preparation.
                    theCart.ShippingAddress = new Address()
                    {
                        Country = "US"
                    };

                    //preparePayment method 
                    var PaymentToken = PreparePaymentMethod(theCart);
                    // PaymentMethod is not set in this flow, so the branch PreparePaymentMethod
                    // takes depends on the cart's own value; an unrecognised method gives null and
                    // "System Payment Error".
                    if (PaymentToken == null)
                    {
                        return Ok(Response.OnFailure("System Payment Error"));
                    }

                    if (!String.IsNullOrEmpty(PaymentToken.Error))
                    {
                        return Ok(Response.OnFailure(PaymentToken.Error));
                    }

                    
                    bool require_cvv = true;
                    bool require_zip = true;

                    if (Store.RequireCVV.HasValue) require_cvv = Store.RequireCVV.Value;
                    if (Store.RequireZip.HasValue) require_zip = Store.RequireZip.Value;

                    theCart.Payments.Add(new Models.Payment()
                    {
                        PaymentType = PaymentTypes.CreditCard,
                        Amount = theCart.Total,
                        IsCVV = require_cvv ? true : false,
                        IsZip = require_zip ? true : false,
                    });

                    var checkOutVM = ManagePaymentType(Store, "none");
                    theCart.GuestInfo.PromotionOptIn = true;
                    theCart.Merch = merch;
                    // DeliveryPlu is copied to the cart only when the merch order type is
                    // delivery.
                    if (merch.OrderTypeId == (int)OrderTypes.Delivery)
                    {
                        theCart.DeliveryPlu = merch.DeliveryPlu;
                    }

                    var data = new
                    {
                        Cart = theCart,
                        CheckOut = checkOutVM,
                    };

                    return Ok(Response.OnSuccess(data));

                }
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message)); ;
            }
        }





        /// <summary>
        /// Builds a cart from the posted merch items and the chosen event date and time for the
        /// configured store, runs DuplicateCheck, and checks out with the event's ChargeCreditCard
        /// flag. Only the Checkout call and the steps after it sit inside the try.
        /// </summary>
        [Route("api/Order/Merch")]
        [HttpPost]
        public async Task<IHttpActionResult> Merch(CompleteOrderViewModel OrderViewModel, string access_token, string FirebaseToken, bool EmailClubOptIn = false, bool PromotionOptIn = false)
        {

            var Store = Uow.Instance.RepoOf<Store>().GetById(BRASALIX.Models.AppSettings.GCStoreNumber);
            var merch = OrderViewModel.Merch;

            if (OrderViewModel.GuestInfo != null)
            {
                OrderViewModel.GuestInfo.UserId = Guid.NewGuid();
            }
            // The event must match both the posted EventId and the current franchise; when none
            // matches, merchEvent is null and the next line throws.
            var merchEvent = Uow.Instance.Repo<EventsRepository>().GetByFranchise(Franchise.id).Where(w => w.ID == merch.EventId && w.franchiseid == Franchise.id).FirstOrDefault();

            // A null ChargeCreditCard counts as false; the value goes to Checkout as its last
            // argument, where the other flows pass false.
            var IsCharged = merchEvent.ChargeCreditCard.HasValue ? merchEvent.ChargeCreditCard.Value : false;



            UserProfile CurrentUser = new UserProfile();
            var userProfile = Common.GetUserProfileByToken(access_token);
            if (userProfile != null) { CurrentUser = userProfile; }
            else { CurrentUser.id = OrderViewModel.GuestInfo.UserId; }
            CurrentUser.OrderTypeId = merchEvent.OrderTypeId;
            CurrentUser.StoreDefault = Store.id;

          
            var theCart = new BriveVex.Models.ShoppingCart(CurrentUser);
            foreach (var item in merch.MerchItems.Where(s => s.Qty > 0))
            {
                var cpItem = new CartItem(item.Plu);
                // Only items with Qty above 0 are added, and each price is re-read from the
                // store's active ProductPrice, overwriting the posted price (0 when no active
                // row). SoldPrice is the line total and DefaultPrice the unit price, so Qty 3 at
                // 4.50 gives SoldPrice 13.50.
                item.Price = Uow.Instance.RepoOf<ProductPrice>().Get().Where(w => w.plu == item.Plu && w.storeId == Store.id && w.active == true).Select(s => s.price).FirstOrDefault();
                cpItem.SoldPrice = item.Qty * item.Price;
                cpItem.Qty = item.Qty;
                cpItem.DefaultPrice = item.Price;
                cpItem.SetStore(theCart.Store.id, true, (long)theCart.OrderTypeId, null, null);
                theCart.AddToCart(cpItem);
            }

            // The chosen event date becomes its own line on the event's date PLU, labelled with
            // EventDateDes followed by the date as MM-dd-yy; DateTime.Parse throws if EventDate
            // cannot be parsed.
            if (merchEvent.EventDatePlu != null)
            {
                var cpItem = new CartItem((int)merchEvent.EventDatePlu);
                cpItem.Modifier = merchEvent.EventDateDes + DateTime.Parse(merch.EventDate).ToString("MM-dd-yy");
                cpItem.Qty = 1;
                cpItem.SetStore(theCart.Store.id, false, null);
                theCart.AddToCart(cpItem);
            }

            // The chosen time becomes a line the same way, in 12-hour form, so a posted 14:30 is
            // labelled "02:30 PM".
            if (merchEvent.EventTimePlu != null)
            {
                var cpItem = new CartItem((int)merchEvent.EventTimePlu);
                cpItem.Modifier = merchEvent.EventTimeDes + DateTime.Parse(merch.EventTime).ToString("hh:mm tt");
                cpItem.Qty = 1;
                cpItem.SetStore(theCart.Store.id, false, null);
                theCart.AddToCart(cpItem);
            }

            // For delivery events the posted shipping address is saved as a new Address with
            // Country "US" and Type "Home" and becomes the owner's default; the cast of
            // DeliveryPlu throws when the event has none.
            if (merchEvent.OrderTypeId == (int)OrderTypes.Delivery)
            {
                theCart.DeliveryPlu = (int)merchEvent.DeliveryPlu;

                Address address = merch.ShippingAddress;
                address.Country = "US";
                address.Type = "Home";
                Uow.Instance.RepoOf<Address>().Add(address, true);
                theCart.Owner.AddressDefault = address.id;
                theCart.Owner.OrderTypeId = merchEvent.OrderTypeId;
            }

            theCart.Save();

            var payment = OrderViewModel.Payments;

            // A non-null result is the Json popup, returned as is, and no order is placed;
            // PopupCount is 0 here, so the check runs whenever the store sets a positive timeout.
            var dupCheck = DuplicateCheck(payment, EmailClubOptIn, PromotionOptIn, 0);
            if (dupCheck != null)
            {
                return dupCheck;
            }

            string xmlBefore = "";

            theCart.Payments = payment;
            theCart.GuestInfo = OrderViewModel.GuestInfo;
            if (theCart.Store.ShowBillingAddress != "Yes" && theCart.Store.PaymentMethod != "HostedPayment")
            {
                for (int i = 0; i < 2; i++)
                {
                    string d = "Payments[" + i.ToString() + "].BillingAddress";
                    if (ModelState.Keys.Contains(d))
                    {
                        ModelState.Remove("Payments[" + i.ToString() + "].BillingAddress");
                    }
                }
            }
            if (theCart.Store.CCServiceFee > 0 && payment[0].PaymentType != PaymentTypes.GiftCard && payment[0].PaymentType != PaymentTypes.Cash)
            {
                theCart.ApplyServiceFee = true;
            }
            theCart.Save();

            xmlBefore = SerializerHelper.ToXml(theCart);
            var clientIP = Common.GetClientIp(Request);
            var headerValue = Request.Headers.UserAgent.ToString();
            try
            {
                // The rest of the flow matches the gift card POST, except that the charge flag
                // comes from the event and no cards are reserved or released.
                var orderId = theCart.Checkout(clientIP, headerValue, theCart.Store.CheckStore, IsCharged);
                if (orderId > 0)
                {
                    // Passes IsMerch as true to the confirmation mailer.
                    SendConfirmationEmail(orderId, true);

                    var lstOrder = Uow.Instance.RepoOf<Check>().GetAll().Where(S => S.id == orderId).Include(x => x.Customer).Include(S => S.Medias).Include(S => S.OrderType).Include(S => S.Store).FirstOrDefault();

                    var model = new OrderViewModel(lstOrder);
                    model.OrderCategory = OrderCategory.M;

                    if (lstOrder.Medias is List<CheckMedia> && lstOrder.Medias != null)
                    {
                        model.Medias = lstOrder.Medias.ToList();
                        if (model.Medias.Count > 0)
                        {
                            model.Medias.FirstOrDefault().MediaType = Uow.Instance.RepoOf<MediaType>().GetById(lstOrder.Medias.FirstOrDefault().MediaId);

                        }
                    }

                   await FirebaseNotification.NotficationtoUser(orderId, base.CurrentUser.id.ToString(), FireBaseNotificationEnum.OrderConfirmation, Franchise.brandname.ToLower());
                    var data = new
                    {
                        OrderId = orderId,
                        OrderViewModel = model,
                        ShoppinCart = base.theCart

                    };

                    return Ok(Response.OnSuccess(data)); ;

                }
                else if (theCart.Payments.Any(p => p.Error != null))
                {
                    string ResponseMessage = string.Join(", ", theCart.Payments.Select(s => s.Error).ToList());

                    return Ok(Response.OnFailure(ResponseMessage));
                }
                return Ok(Response.OnFailure("Order Processing in uncomplete, Please try again"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message)); ;
            }
        }

        /// <summary>
        /// Returns the active price of a PLU at the configured store as a string, "0" when no
        /// active row matches; when GCStoreNumber is empty the lookup uses the id of a new, unsaved
        /// Store object.
        /// </summary>
        [Route("api/Order/GetMerchPriceByPluStore")]
        [HttpGet]
        public IHttpActionResult GetMerchPriceByPluStore(string plu)
        {
            try
            {
                Store Store =new Store();
                if (!string.IsNullOrEmpty(BRASALIX.Models.AppSettings.GCStoreNumber))
                {
                    Store = Uow.Instance.RepoOf<Store>().GetById(BRASALIX.Models.AppSettings.GCStoreNumber);
                }

                // A non-numeric plu makes int.Parse throw, and the catch returns a failure.
                int _plu = int.Parse(plu);

                decimal price = 0;

                var obj = Uow.Instance.RepoOf<ProductPrice>().Get().Where(w => w.plu == _plu && w.storeId == Store.id && w.active == true).FirstOrDefault();
                if (obj != null)
                {
                    price = obj.price;
                }
                return Ok(Response.OnSuccess(price.ToString()));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// Returns 15-minute time slots for the event's entry on the given date, preceded by a
        /// placeholder item.
        /// </summary>
        [Route("api/Order/EventTimes")]
        [HttpGet]
        public IHttpActionResult EventTimes(DateTime? date, int eId)
        {
            try
            {
                var serviceTimeItemList = new List<ShoppingCartController.ServiceTimeItem>();
                if (date.HasValue)
                {
                    // TruncateTime drops the time part of the stored EventDate so any entry on
                    // that day matches the given date.
                    var ev = Uow.Instance.RepoOf<EventDates>().Get(w => w.EventID == eId && DbFunctions.TruncateTime(w.EventDate) == date).FirstOrDefault();

                    if (ev != null)
                    {
                        serviceTimeItemList = new List<ShoppingCartController.ServiceTimeItem>();
                        DateTime startTime = ev.StartHour;
                        DateTime endTime = ev.EndHour;

                        serviceTimeItemList.AddRange(SetEventTimings(startTime, endTime, 15));
                    }
                }
                // The placeholder is always inserted first with an empty id, so with no date or no
                // matching EventDates row the list holds only the placeholder.
                serviceTimeItemList.Insert(0, new ShoppingCartController.ServiceTimeItem { id = "", text = "Select Pickup Time" });
                return Ok(Response.OnSuccess(serviceTimeItemList));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        /// <summary>
        /// A do-while loop, so at least one slot is produced even when start is not before end;
        /// later slots step by interval while below end, so 10:00 to 10:40 at 15 gives 10:00, 10:15
        /// and 10:30. The id carries the date plus 24-hour time, the text the 12-hour time.
        /// </summary>
        private static List<ShoppingCartController.ServiceTimeItem> SetEventTimings(DateTime start, DateTime end, int interval = 15)
        {
            var serviceTime = new List<ShoppingCartController.ServiceTimeItem>();

            DateTime time = start;
            do
            {
                serviceTime.Add(new ShoppingCartController.ServiceTimeItem
                {
                    id = time.ToString("MM/dd/yyyy") + " " + new DateTime(time.Ticks).ToString("HH:mm:ss"),
                    text = time.ToString("hh:mm tt")
                });
                time = time.AddMinutes(interval);
            } while (time < end);

            return serviceTime;
        }

        /// <summary>
        /// Prepares checkout for the base controller's user and store: rejects delivery orders with
        /// no default address, seeds a credit card payment for the cart total, saves the cart,
        /// relinks coupon items and returns payment options, with tips shown when AllowTips is set.
        /// </summary>
        [Route("api/Order/CheckOut")]
        [HttpGet]
        public IHttpActionResult CheckOut()
        {

            try
            {


                // StoreDefault's string form is tested for empty and then parsed as a Guid; a
                // value that is not a Guid throws, and the catch returns a failure.
                string storeIdString = (CurrentUser.StoreDefault).ToString();
                if (storeIdString == "")
                {
                    return Ok(Response.OnNotFound("Store missing in header."));
                }
                Guid storeId = new Guid(storeIdString);

                // GetCart loads this user's cart into a local that shadows the base controller's
                // theCart inside this method.
                var theCart = BriveVex.Models.ShoppingCart.GetCart(CurrentUser);
                // Called for its side effects here: for delivery it may geocode the default
                // address and, when no store serves it, set the OrderType cookie to "1".
                PreCheck(CurrentUser);

                if (CurrentUser.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    if (CurrentUser.AddressDefault.HasValue == false)
                    {
                        return Ok(Response.OnFailure("Address not found."));
                    }
                }

                var PaymentToken = PreparePaymentMethod(theCart);
                if (PaymentToken == null)
                {
                    return Ok(Response.OnFailure("System Payment Error"));
                }

                if (!String.IsNullOrEmpty(PaymentToken.Error))
                {
                    return Ok(Response.OnFailure(PaymentToken.Error));
                }

                bool require_cvv = true;
                bool require_zip = true;

                if (CurrentStore.RequireCVV.HasValue) require_cvv = CurrentStore.RequireCVV.Value;
                if (CurrentStore.RequireZip.HasValue) require_zip = CurrentStore.RequireZip.Value;

                theCart.Payments.Add(new Models.Payment()
                {

                    PaymentType = PaymentTypes.CreditCard,
                    Amount = theCart.Total,
                    IsCVV = require_cvv ? true : false,
                    IsZip = require_zip ? true : false,
                });
                // SaveToDb stores the cart with its seeded payment before the coupons are
                // relinked.
                theCart.SaveToDb();

                // Each coupon's Items list is rebuilt from the cart lines that carry its id, so
                // the returned cart shows which lines each coupon covers.
                UpdateCoupons(theCart);
                // AllowTips maps to "block" or "none", the two strings ManagePaymentType compares
                // against.
                string AllowTip = BRASALIX.Models.AppSettings.AllowTips ? "block" : "none";
                var checkOutVM = ManagePaymentType(CurrentStore, AllowTip);
                theCart.GuestInfo.PromotionOptIn = true;
                var data = new
                {
                    Cart = theCart,
                    CheckOut = checkOutVM
                };

               
                return Ok(Response.OnSuccess(data));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));

            }
        }



        /// <summary>
        /// Places the regular cart order: a store redirect check, the cart's own error, guest info,
        /// the duplicate check, validation of service time, empty cart and delivery minimum, then
        /// the service fee and Checkout. The inner catch reports the exception together with its
        /// inner exception; the outer catch covers the steps before it.
        /// </summary>
        [Route("api/Order/CheckOut")]
        [HttpPost]
        public async Task<IHttpActionResult> CheckOut(CompleteOrderViewModel OrderViewModel, bool EmailClubOptIn = false, bool PromotionOptIn = false, string Token = null, int PopupCount = 0)
        {
            try
            {

                string storeIdString = (CurrentUser.StoreDefault).ToString();
                if (storeIdString == "")
                {
                    return Ok(Response.OnNotFound("Store missing in header."));
                }
                Guid storeId = new Guid(storeIdString);

                if (CurrentStore != null)
                {
                    if (CurrentStore.RedirectToParent != null)
                    {
                        // Once the store's RedirectToParent time has passed and a
                        // RedirectToParentURL is configured, the request is refused with a
                        // BadRequest carrying that URL instead of placing the order.
                        if (CurrentStore.RedirectToParent.Value <= DateTime.Now && !String.IsNullOrEmpty(BRASALIX.Models.AppSettings.RedirectToParentURL))
                        {
                            return BadRequest(BRASALIX.Models.AppSettings.RedirectToParentURL ?? ""); ;
                        }
                    }
                }

                // theCart here is the base controller's cart; a non-empty Error stops checkout
                // with that text.
                if (!String.IsNullOrEmpty(theCart.Error))
                {
                    return Ok(Response.OnNotFound(theCart.Error));
                }

                // The guest is tied to the current user's id rather than a new one, unlike the
                // gift card and merch flows.
                if (OrderViewModel.GuestInfo != null)
                {
                    OrderViewModel.GuestInfo.UserId = CurrentUser.id;
                    theCart.GuestInfo = OrderViewModel.GuestInfo;
                }

                var payment = OrderViewModel.Payments;

                // A nonzero PopupCount skips DuplicateCheck; otherwise a likely repeat order ends
                // the request with a "Duplicate Tranction" not-found response rather than the
                // popup Json.
                var dupCheck = DuplicateCheck(payment, EmailClubOptIn, PromotionOptIn, PopupCount);
                if (dupCheck != null)
                {
                    return Ok(Response.OnNotFound("Duplicate Tranction"));
                }

                string xmlBefore = "";

                try
                {

                    // The profile's promotion flag is brought in line with the posted
                    // PromotionOptIn.
                    if (CurrentUser.PromotionOptIn != PromotionOptIn)
                    {
                        CurrentUser.PromotionOptIn = PromotionOptIn;
                    }

                    theCart.Payments = payment;

                    theCart.Curbside = OrderViewModel.Curbside;

                    theCart.GuestInfo = OrderViewModel.GuestInfo;

                    // ServiceTimeWarning is a resource key; its localised text is added as a model
                    // error under "IntendedServiceTime".
                    var serviceTimeWarning = theCart.ServiceTimeWarning;
                    if (serviceTimeWarning != null)
                    {
                        ModelState.AddModelError("IntendedServiceTime", ResourceManager.Instance["Resource"][serviceTimeWarning]);
                    }
                    // ModelState.Clear wipes earlier errors, the service time one included, so an
                    // empty cart or an unmet delivery minimum reports only its own message; a
                    // service time warning on its own still fails the request, with all remaining
                    // errors joined by "; ".
                    if (theCart.Items.Any() == false)
                    {
                        ModelState.Clear();
                        ModelState.AddModelError(string.Empty, "Cart can't be empty");
                    }
                    else if (CurrentUser.OrderTypeId == (int)OrderTypes.Delivery && !theCart.MinOrderIsMet)
                    {
                        ModelState.Clear();
                        // MinOrder is formatted with "c" in the current culture, so 15 appears as
                        // "$15.00" under en-US.
                        ModelState.AddModelError(string.Empty, "Delivery must satisfy Min Order amount: " + theCart.MinOrder.ToString("c"));
                    }
                    if (serviceTimeWarning != null || ModelState.ContainsKey(string.Empty))
                    {
                        var error = string.Join("; ", ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                        return Ok(Response.OnNotFound(error));
                    }

                    // The cart is saved before the fee decision and again after it, so the fee
                    // flag is stored before Checkout.
                    theCart.Save();
                    xmlBefore = SerializerHelper.ToXml(theCart);

                    //if giftCard is not present then apply servicefeeModule. GitCard is not subject to ServicefeeModule
                    if (theCart.Store.CCServiceFee > 0 && payment[0].PaymentType != PaymentTypes.GiftCard && payment[0].PaymentType != PaymentTypes.Cash)
                    {
                        theCart.ApplyServiceFee = true;
                    }
                    theCart.Save();

                    var clientIP = Common.GetClientIp(Request);
                    var headerValue = Request.Headers.UserAgent.ToString();

                    // Passes false as Checkout's last argument, as the gift card flow does.
                    var orderId = theCart.Checkout(clientIP, headerValue, theCart.Store.CheckStore, false);

                    if (orderId > 0)
                    {
                        SendConfirmationEmail(orderId);

                        var lstOrder = Uow.Instance.RepoOf<Check>().GetAll().Where(S => S.id == orderId).Include(x => x.Customer).Include(S => S.Medias).Include(S => S.OrderType).Include(S => S.Store).FirstOrDefault();

                        var model = new OrderViewModel(lstOrder);

                        if (lstOrder.Medias is List<CheckMedia> && lstOrder.Medias != null)
                        {
                            model.Medias = lstOrder.Medias.ToList();
                            if (model.Medias.Count > 0)
                            {
                                model.Medias.FirstOrDefault().MediaType = Uow.Instance.RepoOf<MediaType>().GetById(lstOrder.Medias.FirstOrDefault().MediaId);

                            }
                        }

                       await FirebaseNotification.NotficationtoUser(orderId, CurrentUser.id.ToString(), FireBaseNotificationEnum.OrderConfirmation, Franchise.brandname.ToLower());

                        var data = new
                        {
                            OrderId = orderId,
                            OrderViewModel = model,
                            ShoppinCart = theCart
                        };

                        return Ok(Response.OnSuccess(data)); ;
                    }
                }
                catch (Exception ex)
                {
                    // Includes the inner exception so failures raised deeper inside Checkout reach
                    // the client message.
                    string err = $"Exception:{ex.Message}\r\nInnerException:{ex.InnerException}";
                    return Ok(Response.OnFailure(err));
                }

                // Reached when Checkout returned 0 or less; payment errors are preferred over the
                // generic message.
                if (theCart.Payments.Any(p => p.Error != null))
                {
                    string ResponseMessage = string.Join(", ", theCart.Payments.Select(s => s.Error).ToList());

                    return Ok(Response.OnFailure(ResponseMessage));
                }

                return Ok(Response.OnFailure("Order Processing in uncomplete, Please try again"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }


        /// <summary>
        /// Loads the order with phone, address, order type, store and customer, builds its view
        /// model and starts the confirmation mail to the order's customer.
        /// </summary>
        private void SendConfirmationEmail(long id, bool IsMerch = false)
        {
            try
            {
                var cUser = CurrentUser;

                BriveVex.Mailers.UserMailer userMailer = new BriveVex.Mailers.UserMailer();

                var order = Uow.Instance.RepoOf<Check>().Get(o => o.id == id, null, "Phone,Address,OrderType,Store,Customer").OrderByDescending(o => o.id).FirstOrDefault();
                OrderViewModel model = new OrderViewModel(order);

                // SendAsync is not awaited, and any exception raised in this method is only
                // traced, so callers never see mail failures.
                userMailer.OrderConfirmation(model, model.Order.Customer, IsMerch).SendAsync();

            }
            catch (Exception ex)
            {
                Trace.TraceError("Sending Email Error: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends one issuance mail per card in the list, all built from the same order view model.
        /// </summary>
        private void SendGiftCardIssuanceEmail(long id, List<GiftCards> giftCards)
        {
            try
            {

                var userMailer = new BriveVex.Mailers.UserMailer();

                var order = Uow.Instance.RepoOf<Check>().Get(o => o.id == id, null, "Phone,Address,OrderType,Store,Customer").OrderByDescending(o => o.id).FirstOrDefault();
                OrderViewModel model = new OrderViewModel(order);

                // An exception on one card stops the remaining cards; it is traced only, never
                // rethrown.
                foreach (var gl in giftCards)
                {
                    userMailer.GCIssueEmail(model, model.Order.Customer, gl).SendAsync();
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError("Sending Email Error: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        [Route("api/Order/OrderHistory")]
        [HttpGet]
        public IHttpActionResult OrderHistory()
        {

            try
            {
                long orderid = 73151994;

                List<Check> resultOrdersList = Uow.Instance.RepoOf<Check>().GetAll().Where(S => S.id == orderid).Include(x => x.Customer).Include(x => x.Items).Include(S => S.Medias).Include(S => S.OrderType).Include(S => S.Store).ToList();

                List<OrderViewModel> OrdersList = new List<OrderViewModel>();

                if (resultOrdersList != null)
                {
                    foreach (Check r in resultOrdersList)
                    {
                        var model = new OrderViewModel(r);
                        model.OrderCategory = OrderCategory.M;
                        model.Medias = r.Medias.ToList();
                        OrdersList.Add(model);
                    }
                    return Ok(Response.OnSuccess(OrdersList));
                }

                return Ok(Response.OnNotFound("Your Order History is Empty"));
            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }
        }

        [Route("api/Order/CheckGiftCardSendMailer")]
        [HttpGet]
        public IHttpActionResult CheckGiftCardSendMailer(int orderid)
        {
            if (!Uow.Instance.RepoOf<Check>().Get(o => o.id == orderid && o.CustomerId == CurrentUser.id).Any())
            {
                return Ok();
            }

         var data =   Uow.Instance.RepoOf<GiftCards>().Get().Where(w => w.IsSold == false && w.IsLocked != true).OrderBy(o => o.Id).Take(1).ToList();

            SendGiftCardIssuanceEmail(orderid, data);
            return Ok();
        }

        [Route("api/Order/CheckOrderSendMailer")]
        [HttpGet]
        public IHttpActionResult CheckOrderSendMailer(int orderId)
        {

            try
            {
       
               SendConfirmationEmail(orderId);
                return Ok();
            }
            catch (Exception)
            {
               throw;
            }
        }

        [Route("api/Order/AppNotificationTestDemoAsync")]
        [HttpGet]
        public async Task<IHttpActionResult> AppNotificationTestDemoAsync(string Body, string ImageURl, string Token)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("NotificationData", "https://www.shop.example/ShoppingCart/RedeemId?PromoId=1057314&UserId=11111111-2222-3333-4444-555555555555&CampaignId=33056&CampaignMailedDate=02/16/2023&EffectiveRetireDate=02/16/2023&MGCampaign=@MGCampaign");


           
            return Ok();
        }

        /// <summary>
        /// Builds two select lists from fixed comma-separated names, car colours and curbside
        /// spots; each name is trimmed and used as both value and text, so the extra spaces after
        /// commas never reach the client.
        /// </summary>
        [Route("api/Order/BuildContactlessLists")]
        [HttpGet]
        public IHttpActionResult BuildContactlessLists()
        {
            List<object> carcolors = new List<object>();
            // Split on commas only, which leaves leading spaces that the Trim below removes.
            var clor = "Black, Blue, Brown, Gold, Grey, Green, Orange, Purple, Red, Silver, Tan, White, Yellow, other".Split(',');
            foreach (var c in clor)
            {
                carcolors.Add(new
                {
                    id = c.Trim()
                });
            }

            var COcolorSelectList = new System.Web.Mvc.SelectList(carcolors, "id", "id");
            List<object> curblocationList = new List<object>();

            var cl = "Ex Trunk, Driver Window,  Passenger Side, Back Seat,  Trunk".Split(',');
            foreach (var c in cl)
            {
                curblocationList.Add(new
                {
                    id = c.Trim()
                });
            }

            var CurbLocationList = new System.Web.Mvc.SelectList(curblocationList, "id", "id");

            var data = new
            {
                COcolorSelectList =COcolorSelectList,
                CurbLocationList =CurbLocationList,
            };
            return Ok(Response.OnSuccess(data));
        }

        /// <summary>
        /// Soft-deletes a saved card: only a token with this id that belongs to the current user is
        /// touched, otherwise the reply is "Not Found".
        /// </summary>
        [Route("api/Order/RemoveCard")]
        [HttpPost]

        public IHttpActionResult RemoveCard(Guid id)
        {

            try
            {
               
                var userId = CurrentUser.id;
                // Matching on both id and UserId keeps one user from removing another user's card.
                var matchingEntry = Uow.Instance.RepoOf<UserPaymentToken>().Get(a=>a.id.Equals(id) && a.UserId == userId).FirstOrDefault();

                if (matchingEntry == null)
                {
                    return Ok(Response.OnNotFound("Not Found"));
                }

                matchingEntry.IsDeleted = true;
                matchingEntry.DeletedDateTime = DateTime.Now;
                Uow.Instance.RepoOf<UserPaymentToken>().Update(matchingEntry, true);

                return Ok(Response.OnSuccess("Ok"));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        [Route("api/Order/getUserCards")]
        [HttpGet]
        public IHttpActionResult getUserCards()
        {

            try
            {
                var lstPaymentToken = GetUserPaymentToken();

                return Ok(Response.OnSuccess(lstPaymentToken));

            }
            catch (Exception ex)
            {
                return Ok(Response.OnFailure(ex.Message));
            }

        }

        /// <summary>
        /// Lists the current user's saved cards that are not deleted (a null IsDeleted counts as
        /// not deleted) for the base cart's store and its online credit processor, then masks the
        /// numbers and swaps each card type for an image name.
        /// </summary>
        private List<UserPaymentToken> GetUserPaymentToken()
        {
            List<UserPaymentToken> lstPaymentToken = Uow.Instance.RepoOf<UserPaymentToken>().Get(a => (a.IsDeleted ?? false) == false).Where(x => x.UserId == CurrentUser.id && x.PaymentProcessorId == theCart.Store.OnlineCreditProcessorId && x.StoreId == theCart.Store.id).ToList();

            foreach (var item in lstPaymentToken)
            {
                // PadLeft only adds stars up to 10 characters: a stored "4242" becomes
                // "******4242", and a value of 10 or more characters comes back unchanged.
                item.CardNumber = item.CardNumber.PadLeft(10, '*');

                // CardType must be a CardTypes member name or Enum.Parse throws; the five listed
                // types become image file names, and any other member keeps its stored text.
                switch ((CardTypes)Enum.Parse(typeof(CardTypes), item.CardType))
                {
                    case CardTypes._Amex:
                        item.CardType = "amex.png";
                        break;
                    case CardTypes._Discover:
                        item.CardType = "discover.png";
                        break;
                    case CardTypes._DinersClub:
                        item.CardType = "dinner.png";
                        break;
                    case CardTypes._MasterCard:
                        item.CardType = "master.png";
                        break;
                    case CardTypes._Visa:
                        item.CardType = "visa.png";
                        break;

                }

            }

            return lstPaymentToken;
        }


        /// <summary>
        /// Returns a Json popup result when the cart closely matches this customer's latest order
        /// placed within the store's DuplicateOrderTimeout minutes, and null otherwise. It runs
        /// only when PopupCount is 0 and the timeout is positive.
        /// </summary>
        private IHttpActionResult DuplicateCheck(List<Models.Payment> Payments, bool EmailClubOptIn = false, bool PromotionOptIn = false, int PopupCount = 0)
        {
            bool PopupEmail = false;

            if (PopupCount == 0 && CurrentStore.DuplicateOrderTimeout > 0)
            {
                int LimitMinutes = CurrentStore.DuplicateOrderTimeout;

                // "Latest" means the highest check id for this customer, not the latest CreatedOn.
                var lstOrder = Uow.Instance.RepoOf<Check>().Get(c => c.CustomerId == CurrentUser.id).OrderByDescending(c => c.id).Take(1).FirstOrDefault();



                double TotalMinutes = 0;
                // The expected-match count starts at the number of cart coupons.
                int numberOfCoupons = theCart.Coupons.Count > 0 ? theCart.Coupons.Count : 0;

                if (lstOrder != null)
                {
                    // Age is store-local now minus CreatedOn; without CreatedOn it stays 0, so
                    // that order counts as inside the timeout.
                    if (lstOrder.CreatedOn.HasValue)
                    {
                        var date = DateTimeHelper.ServerToLocalTime(DateTime.Now, CurrentStore.TimeZone);
                        TotalMinutes = (date.Subtract(lstOrder.CreatedOn.Value)).TotalMinutes;

                    }

                }

                // Only a recent enough order leads to item matching; otherwise PopupEmail stays
                // false and null is returned.
                if (lstOrder != null && (TotalMinutes <= LimitMinutes))
                {
                    var lstOrderItems = Uow.Instance.RepoOf<CheckItem>().Get(o => o.CheckId == lstOrder.id).OrderByDescending(o => o.id).ToList();

                    int matchCount = 0;

                    // Each cart item adds one expected match, one more for a specialty item and
                    // one per bundled item; every pair of cart item and previous check line is
                    // then tested, and the first rule that fits adds one match.
                    foreach (CartItem item in theCart.Items)
                    {
                        numberOfCoupons++;

                        if (item.SpecialtyItem != null)
                        {
                            numberOfCoupons++; // if an item has a specialty item, we want to know if those match too
                        }

                        if(item.Items.Count > 0)
                        {
                            numberOfCoupons += item.Items.Count;// counting the bundle Items and coupons

                        }

                        foreach (var checkItem in lstOrderItems)
                        {
                            // A plain match needs both PLU and quantity equal; a bundled item or a
                            // specialty item only needs the PLU.
                            if (checkItem.ProductPLU == item.Plu && checkItem.Quantity == item.Qty)
                            {
                                matchCount++; //Matching the item simple item
                            }
                            else if (item.Items.Count > 0 && item.Items.Find(i => i.Plu == checkItem.ProductPLU) != null)
                            {
                                matchCount++; // if the coupons have the bundle of item then match the bundleitem
                            }
                            else if (item.SpecialtyItem != null && item.SpecialtyItem.Plu != item.Plu && checkItem.ProductPLU == item.SpecialtyItem.Plu)
                            {
                                matchCount++;
                            }
                            else if (theCart .Coupons.Count > 0 ) // if the coupons have items
                            {
                                // For a cart item tied to a coupon, a previous line counts when
                                // any cart coupon's SC.plu equals its PLU.
                                if (item.CouponId != null && theCart.Coupons.Find(c => c.SC.plu == checkItem.ProductPLU) != null)
                                {
                                    matchCount++;
                                }
                            }
                        }
                    }

                    // The denominator is the larger of the expected count and the previous order's
                    // line count, so extra lines on either side lower the percentage.
                    double t= numberOfCoupons >= lstOrderItems.Count ? numberOfCoupons : lstOrderItems.Count;

                    double Percentage = ((double)matchCount / t) * 100;

                    // Two plain cart items against a previous order with the same two lines at the
                    // same quantities give 2 of 2, 100 percent and a popup; 4 of 5 gives exactly
                    // 80 and still counts; 1 of 2 gives 50 and none.
                    if (Convert.ToInt32(Percentage) >= 80)
                    {
                        PopupEmail = true;
                    }


                }
            }

            if (PopupEmail)
            {
                // The popup echoes the caller's two opt-in flags back with popupEmail set to true.
                return Json(new
                {
                    emailClubOptIn = EmailClubOptIn,
                    promotionOptIn = PromotionOptIn,
                    popupEmail = true,

                });
            }

            return null;
        }

        /// <summary>
        /// Gives each cart coupon the list of cart items whose CouponId equals the coupon's Id,
        /// replacing its previous Items; a coupon with no such item gets an empty list.
        /// </summary>
        private void UpdateCoupons(Models.ShoppingCart theCart)
        {
            if (theCart.Coupons.Any())
            {
                foreach (var coupon in theCart.Coupons)
                {
                    var cartItems = theCart.Items.Where(x => x.CouponId == coupon.Id).ToList();
                    coupon.Items = cartItems;
                }
            }
        }

        /// <summary>
        /// Checks only delivery users with a default address and returns an empty string when there
        /// is nothing to report.
        /// </summary>
        private string PreCheck(UserProfile CurrentUser)
        {
            string message = "";

            if (CurrentUser.OrderTypeId == (int)OrderTypes.Delivery)
            {   // delivery
                if (CurrentUser.AddressDefault.HasValue)
                {
                    var a = Uow.Instance.RepoOf<Address>().GetById(CurrentUser.AddressDefault.Value);

                    // An address without a location is geocoded first; if it still has none, no
                    // store lookup happens and no message is set.
                    if (a.Location == null)
                    {
                        GeoCoder.GeoCode(a, true);
                    }

                    if (a.Location != null)
                    {
                        var dstores = Uow.Instance.GetStoresByAddress(CurrentUser.AddressDefault.Value, 0, CurrentUser.FranchiseId.ToString());

                        if (dstores.Any())
                        {
                            var dstore = dstores.First();
                            if (CurrentUser.StoreDefault != dstore)
                            {
                                message = ResourceManager.Instance["Resource"]["NoStoreFoundMessage"];
                            }
                        }
                        else
                        {
                            // When no store serves the address, the order type cookie is set to
                            // "1" and the no-store message is returned; when stores are found but
                            // the first is not the user's default, only the message is returned.
                            CookieHelper.SetCookie("OrderType", "1");

                            message = ResourceManager.Instance["Resource"]["NoStoreFoundMessage"];
                        }
                    }
                }
            }

            return message;

        }

        private bool IsMaxOrderExceed(DateTime filterTime, BriveVex.Models.ShoppingCart theCart)
        {

            DateTime time = filterTime;

            var sotHours = Uow.Instance.RepoOf<StoreOrderTypeHour>().Get(s => s.OrderTypeId == theCart.OrderTypeId && s.StoreId == theCart.Store.id).FirstOrDefault();
            if (sotHours != null)
            {
                if (sotHours.FvOpen != null && sotHours.FvClose != null)
                {
                    if (sotHours.FvOpen <= time.TimeOfDay && sotHours.FvClose >= time.TimeOfDay)
                    {
                        if (sotHours.AllowedMaxOrders > 0)
                        {
                            int exceed = Uow.Instance.GetMaxAllowed(theCart.Store.id, theCart.OrderTypeId, time);

                            if (exceed >= sotHours.AllowedMaxOrders)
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
        /// Credit card is always offered, and gift card when the store's OnlineGiftLogin is
        /// "Allow". Cash needs a store other than MasterStoreID with an hours row for the cart's
        /// order type; the rules below decide the rest. The order type and cash limit always come
        /// from the base controller's cart, even when another store is passed.
        /// </summary>
        public object BuildSelectLists(Store store = null)
        {

            if (store == null)
            {
                store = CurrentStore;
            }

            var options = new List<object>();
            options.Add(new { id = PaymentTypes.CreditCard, text = "CreditCard" });
            if (store.OnlineGiftLogin != null && store.OnlineGiftLogin == "Allow") { options.Add(new { id = PaymentTypes.GiftCard, text = "GiftCard" }); }

            bool chk = false;

            if (store.id != BRASALIX.Models.AppSettings.MasterStoreID)
            {
                // SingleOrDefault throws if the store has more than one hours row for this order
                // type; no row leaves chk false and hides cash.
                var hrs = store.StoreOrderTypeHours.Where(s => s.StoreId == store.id && s.OrderTypeId == theCart.OrderTypeId).SingleOrDefault();
                if (hrs != null)
                {
                    if (hrs.OnlineCreditCardOnly.HasValue)
                    {
                        if (hrs.OnlineCreditCardOnly.Value == true)
                        {
                            chk = false;
                        }
                        else
                        {
                            chk = true;
                        }
                    }
                    else
                    {
                        chk = true;
                    }
                }
            }


            // Cash is added when OnlineCreditCardOnly is null or false and the cart is not over
            // its online cash limit; the label follows the order type.
            if (chk == true && !theCart.OverOnlineCashLimit)
            {
                if (theCart.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    options.Add(new { id = PaymentTypes.Cash, text = "Cash on Delivery" });
                }
                else
                {
                    options.Add(new { id = PaymentTypes.Cash, text = "Cash on Pickup" });
                }
            }

            return options;
        }

        /// <summary>
        /// Builds the card expiry lists and the payment options for the given store, or for
        /// CurrentStore when none is passed. AllowTIp is true only for the exact string "block".
        /// </summary>
        public CheckOutVM ManagePaymentType(Store  store = null, string AllowTip = "none")
        {
            // Counting from January 1 of the current year gives month ids "01" to "12" and ten
            // years starting with this one, each with a two-digit id and a four-digit text.
            var now = new DateTime(DateTime.Now.Year, 1, 1);
            List<object> expMMList = new List<object>();

            for (int i = 0; i < 12; i++)
            {
                expMMList.Add(new { id = now.AddMonths(i).ToString("MM") });
            }

            List<object> expYYList = new List<object>();
            for (int i = 0; i < 10; i++)
            {
                expYYList.Add(new { id = now.AddYears(i).ToString("yy"), text = now.AddYears(i).ToString("yyyy") });
            }
            return new CheckOutVM
            {
                PaymentTypes = BuildSelectLists(store),
                CardExpYY = expYYList,
                CardExpMM = expMMList,
                AllowTIp = AllowTip == "block" ? true : false,

            };
        }



        /// <summary>
        /// Chooses by theCart.PaymentMethod between the two processor names it knows and returns
        /// the store's public key as the client token; any other method gives null, which every
        /// caller reports as "System Payment Error".
        /// </summary>
        private PaymentToken PreparePaymentMethod(Models.ShoppingCart theCart)
        {
            var returnObj = new PaymentToken();
            if (theCart.PaymentMethod == "Heartland")
            {
                // In the first branch, a missing public or private key returns the error at once
                // with no tokens; with both keys present, both token fields carry the public key.
                if (String.IsNullOrEmpty(theCart.Store.HeartLandPublicKey) || String.IsNullOrEmpty(theCart.Store.HeartLandPrivateKey))
                {
                    returnObj.Error = "Heartland Configuration Error";
                    return returnObj;
                }

                returnObj.HeartLandToken=theCart.Store.HeartLandPublicKey;
                returnObj.PublicToken = theCart.Store.HeartLandPublicKey;
                return returnObj; ;
            }
            else if (theCart.PaymentMethod == "Clearent")
            {
                // The second branch records the error but still fills PublicToken and returns, so
                // callers rely on the Error check rather than on the token being empty.
                if (String.IsNullOrEmpty(theCart.Store.ClearentPublicKey) || String.IsNullOrEmpty(theCart.Store.ClearentPrivateKey))
                {
                    returnObj.Error = "Clearent Configuration Error";
                }
                returnObj.PublicToken = theCart.Store.ClearentPublicKey;
                return returnObj; 
            }

            // Null here means the cart's PaymentMethod matched neither known processor name.
            return null;
        }

    }
}
