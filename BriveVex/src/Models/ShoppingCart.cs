/*
 * Keeps one user's online order cart: items, coupons, payments, guest and curbside details and the
 * chosen service time, stored as XML in a Cart row keyed by the owner's profile id. GetCart
 * rebuilds the cart from that XML and reattaches the owner and store prices. Methods that change
 * items or coupons rerun ReEvaluateCoupon and then call Save. Totals, taxes, fees, store hours and
 * the store itself are worked out on read from the lists, the Owner profile and repository
 * lookups, with a few results cached in private fields. Checkout runs ValidatePayments, which
 * authorizes or charges each payment and voids the others if any fails, may turn guest details
 * into a profile, then CreateOrder writes a Check with item, coupon and media lines and empties
 * the cart.
 */
namespace BriveVex.Models
{
    using BRASALIX.Models;
    using BRASALIX.Models.EntityModel;
    using BRASALIX.Models.EntityModel.EmailMarketing;
    using BRASALIX.Utility.Payment;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;
    using System.Diagnostics;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Web.Utility;

    /// <summary>
    /// This class holds the cart for a specific user. The UserProfile must be associated with the cart.
    /// </summary>
    public class ShoppingCart
    {
        #region Private Properties
        /// <summary>
        /// Credit Card Service
        /// </summary>
        private ICreditCardService _creditService;

        /// <summary>
        /// Credit Card Service Handler
        /// </summary>
        private ICreditCardService CreditService
        {
            // Built on first read from the payment service factory for the current Store and kept
            // for the life of this cart instance. Clearing _store in EmptyCart does not reset it,
            // so the service chosen for the first store stays in use.
            get
            {
                if (_creditService == null)
                {
                    _creditService = PaymentService.GetCreditCardService(Store);
                }

                return _creditService;
            }
        }

        /// <summary>
        /// Gift Card Service
        /// </summary>
        private IGiftCardService _giftService;

        /// <summary>
        /// Gift Card Service Handler
        /// </summary>
        private IGiftCardService GiftService
        {
            // Same lazy pattern as CreditService. It is used only for the non-hosted gift card
            // balance, sale and void calls in ValidatePayments and VoidPayment.
            get
            {
                if (_giftService == null)
                {
                    _giftService = PaymentService.GetGiftCardService(Store);
                }

                return _giftService;
            }
        }

        /// <summary>
        /// Hosted card service, cached after first use. The setter lets a caller supply a service
        /// in place of the one the factory would build from Store.
        /// </summary>
        private IGenericHostedPaymentService _GenericHostedPaymentService;
        private IGenericHostedPaymentService GenericHostedPaymentService
        {
            get
            {
                if (_GenericHostedPaymentService == null)
                {

                    _GenericHostedPaymentService = PaymentService.GetGenericHostedPaymentService(this.Store);

                }

                return _GenericHostedPaymentService;
            }
            set
            {
                _GenericHostedPaymentService = value;
            }
        }


        /// <summary>
        /// Hosted gift card service used for balance, charge, load and void calls. It is cached
        /// like the others and can be replaced through the setter.
        /// </summary>
        private IGiftCardPaymentService _heartlandGiftCardPaymentService;
        private IGiftCardPaymentService GiftCardPaymentConnectService
        {
            get
            {
                if (_heartlandGiftCardPaymentService == null)
                {
                    _heartlandGiftCardPaymentService = PaymentService.GetGiftPaymentService(this.Store);

                }
                return _heartlandGiftCardPaymentService;
            }
            set
            {
                _heartlandGiftCardPaymentService = value;
            }
        }

        /// <summary>
        /// Store Object
        /// </summary>
        private Store _store;
        /// <summary>
        /// Service Time warning
        /// </summary>
        private string _serviceTimeWarning;

        /// <summary>
        /// Service Fee Applied
        /// </summary>
        private bool applyservicefee;

        #endregion

        #region Public Properties

        /// <summary>
        /// Properties marked XmlIgnore are left out of the XML that Save writes and GetCart reads
        /// back. Error, Owner, Payments and the other ignored values therefore live only on the
        /// cart instance in memory.
        /// </summary>
        [XmlIgnore]
        public string Error { get; set; }

        /// <summary>
        /// Owner is never restored from XML, so GetCart or the constructor must set it.
        /// OrderTypeId, id, Email and several other members dereference it directly, so they throw
        /// on a cart without an owner.
        /// </summary>
        [XmlIgnore]
        public UserProfile Owner { get; private set; } // user associated with the cart.

        /// <summary>
        /// Gift cards being purchased with the order
        /// </summary>
        public List<GiftCards> GiftCards { get; set; }

        /// <summary>
        /// List of <see cref="CartItem"/> in the shopping cart 
        /// </summary>
        public List<CartItem> Items { get; set; }

        /// <summary>
        /// List of <see cref="Coupon"/> in the shopping cart 
        /// </summary>
        public List<Coupon> Coupons { get; set; } // available coupons.

        /// <summary>
        /// Gets the number of items and coupons in the cart
        /// </summary>
        public int CartQty
        {
            // Counts units, not lines. Two lines with Qty 2 and 3 plus one coupon give 6, and each
            // coupon counts once whatever its own quantity.
            get
            {
                int qty = 0;
                foreach (CartItem item in Items)
                {
                    qty += item.Qty;
                }
                qty += Coupons.Count;
                return qty;
            }
        }

        /// <summary>
        /// Coupon currently being applied
        /// </summary>
        [XmlIgnore]
        public Guid CurrentCouponId { get; set; }

        /// <summary>
        /// Quest Info if we dont have a for login user
        /// </summary>
        public GuestViewModel GuestInfo { get; set; }

        /// <summary>
        /// Curbside info for the order
        /// </summary>
        public CurbsideViewModel Curbside { get; set; }

        /// <summary>
        /// gift card if we dont have a for login user
        /// </summary>
        [XmlIgnore]
        public GiftViewModel GiftCard { get; set; }

        /// <summary>
        /// Merchandise info
        /// </summary>
        [XmlIgnore]
        public MerchViewModel Merch { get; set; }

        [XmlIgnore]
        public Address ShippingAddress { get; set; }

        public DealBuilderViewModel CurrentDeal { get; set; }

        /// <summary>
        /// Gets payment method from store online credit card processor id
        /// </summary>
        [XmlIgnore]
        public string PaymentMethod
        {
            // Looks up the store's online credit processor by id and returns its name.
            // ValidatePayments uses this name to pick the error-message resource table and to
            // decide which token field to save. The store must have OnlineCreditProcessorId set
            // and a matching processor row must exist, or this getter throws.
            get
            {
                if (Store != null && Store.id != Guid.Empty)
                {
                    int id = Store.OnlineCreditProcessorId.Value;
                    var paymentMethod = Uow.Instance.RepoOf<PaymentProcessor>().Get(s => s.id == id).FirstOrDefault();

                    return paymentMethod.Name;
                }
                return "";
            }
            set
            {
                //non-mapped property that has to be here because XMLSerializer tries to set it otherwise
            }
        }

        /// <summary>
        /// Check Validation of payment
        /// </summary>
        [XmlIgnore]
        public bool ValidAccount { get; set; }

        /// <summary>
        /// Bypass for FBV
        /// </summary>
        [XmlIgnore]
        public string HostedPaymentMessage { get; set; }

        /// <summary>
        /// Gets or Sets Show Billing ADD
        /// </summary>
        [XmlIgnore]
        public string ShowBillingAddress
        {
            // Read from the store each time, and empty when there is no store. The empty setter
            // discards any value assigned to it.
            get
            {
                if (this.Store != null)
                {
                    return this.Store.ShowBillingAddress;
                }
                return "";
            }
            set
            {

            }
        }
        /// <summary>
        /// Gets or Sets AcceptorID 
        /// </summary>
        [XmlIgnore]
        public string AcceptorID
        {
            // Same pattern as ShowBillingAddress: the value comes from the store on every read and
            // the setter ignores what it is given.
            get
            {
                if (this.Store != null)
                {
                    return this.Store.AcceptorID;
                }
                return "";
            }
            set
            {

            }
        }
        /// <summary>
        /// Id form user profile
        /// </summary>
        [XmlIgnore]
        public Guid id
        {
            // The cart's key in the Cart table is the owner's profile id. Save, SaveToDb,
            // EmptyCart and CreateGuestUser all reach the stored row through it.
            get
            {
                return Owner.id;
            }
        }

        /// <summary>
        /// Gets or Sets the User Statistics
        /// </summary>
        public UserStat UserStats { get; set; }

        /// <summary>
        /// Gets or sets intended Service time (this is the time the user would like to pickup their order).
        /// </summary>
        public DateTime? IntendedServiceTime { get; set; }

        /// <summary>
        /// Worded version of the Service Time
        /// </summary>
        public string IntendedServiceTimeWords
        {
            // Builds a window around the intended time from the configured lower and upper minute
            // offsets. With offsets 10 and 15 and a time of 6:30 PM it reads "(6:20 PM to 6:45 PM
            // - <date>)", with the time and date formats of the current culture. With no intended
            // time it returns an empty string.
            get
            {
                if (IntendedServiceTime.HasValue)
                {
                    var lowerBound = AppSettings.OrderLowerMinutes;
                    var upperBound = AppSettings.OrderUpperMinutes;
                    return "(" + IntendedServiceTime.Value.AddMinutes(-lowerBound).ToShortTimeString() + " to " + IntendedServiceTime.Value.AddMinutes(upperBound).ToShortTimeString() + " - " + IntendedServiceTime.Value.ToShortDateString() + ")";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// calculate service fee
        /// </summary>
        public decimal CalculateServiceFee
        {
            // Returns zero unless ApplyServiceFee holds. A flat-fee store charges CCServiceFee as
            // it is. Otherwise CCServiceFee is a percentage of the cart total before the fee,
            // rounded to cents, with midpoints going to even by default. For example, subtotal
            // 40.00, discount -5.00, fees 3.00 and tax 2.80 give 40.80, and a rate of 3 yields
            // 1.224, rounded to 1.22.
            get
            {
                var serviceAmount = 0.0m;
                if (!this.ApplyServiceFee)
                {
                    return serviceAmount;
                }

                if (this.Store.IsFlatFee)
                {
                    serviceAmount = this.Store.CCServiceFee;
                }
                else
                {
                    serviceAmount = Math.Round((this.Discount + this.SubTotal + this.Fees + this.Tax) * this.Store.CCServiceFee / 100, 2);
                }

                return serviceAmount;
            }
        }

        /// <summary>
        /// Gets Quoted service time
        /// </summary>
        public string QuotedServiceTimeWords
        {
            // Same window text as IntendedServiceTimeWords, built around QuotedServiceTime. It
            // always returns text, because QuotedServiceTime falls back to the current time.
            get
            {
				var serviceTime = QuotedServiceTime;
                var lowerBound = AppSettings.OrderLowerMinutes;
                var upperBound = AppSettings.OrderUpperMinutes;
                return "(Your order window is " + serviceTime.AddMinutes(-lowerBound).ToShortTimeString() + " to " + serviceTime.AddMinutes(upperBound).ToShortTimeString() + " - " + serviceTime.ToShortDateString() + ")";
            }
        }
		
		/// <summary>
		/// Worded version of the Service Time
		/// </summary>
        public string ServiceTimeWarning
        {
            // Reading this property reruns ValidateServiceTime, which queries the database, for
            // any real store other than the master store. For no store or the master store it
            // returns whatever was last stored. The property is not XmlIgnore, so serializing the
            // cart in Save also runs this validation.
            get
            {
                if (this.Store != null && this.Store.id != Guid.Empty && this.Store.id != AppSettings.MasterStoreID)
                {
                    this.ValidateServiceTime();
                }

                return this._serviceTimeWarning;
            }
            set
            {
                this._serviceTimeWarning = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves every list and model null. XML deserialization needs a parameterless constructor,
        /// and GetCart fills in the lists after using it.
        /// </summary>
        public ShoppingCart()
        {

        }

        /// <summary>
        /// this constructor ensures that any time a cart is constructed the user profile is propertly related.
        /// </summary>
        /// <param name="up"></param>
        public ShoppingCart(UserProfile up)
        {
            Owner = up;

            Owner = up;
            // Right after construction these null checks always pass, so a cart built here starts
            // with empty lists and new guest and curbside models. Unlike GetCart, this constructor
            // also creates Curbside.
            if (Items == null)
            {
                Items = new List<CartItem>();
            }

            if (Coupons == null)
            {
                Coupons = new List<Coupon>();
            }
            if (Payments == null)
            {
                Payments = new List<Payment>();
            }
            if (GuestInfo == null)
            {
                GuestInfo = new GuestViewModel();
            }
            if (Curbside == null)
            {
                Curbside = new CurbsideViewModel();
            }
        }

        #endregion

        #region Static
        /// <summary>
        /// This methods retrieves a cart for a user. Will return a new cart if an existing one isn't found.
        /// </summary>
        /// <param name="owner"></param>
        /// <returns></returns>
        public static ShoppingCart GetCart(UserProfile owner)
        {
            ShoppingCart result = null;

            // A profile without a default store uses Guid.Empty, which is then passed to SetStore
            // when stale items and coupons are refreshed below.
            Guid storeId = owner.StoreDefault == null ? Guid.Empty : owner.StoreDefault.Value;

            var cart = Uow.Instance.RepoOf<Cart>().GetById(owner.id);

            // Saved data is ignored when the owner's default store is the master store, so that
            // case always starts from an empty cart. A missing row or empty Data also starts an
            // empty cart.
            if (cart != null && !string.IsNullOrEmpty(cart.Data) && storeId != AppSettings.MasterStoreID)
            {
                result = cart.Data.FromXml<ShoppingCart>();
            }
            else
            {
                result = new ShoppingCart();
            }

            // Owner is XmlIgnore, so it has to be set again after deserialization, before anything
            // reads Store, OrderTypeId or id.
            result.Owner = owner;
            // Lists can be null here. ShouldSerializeItems and ShouldSerializeCoupons leave empty
            // lists out of the XML, and Payments is never saved, so a loaded cart always gets a
            // fresh payment list.
            if (result.Items == null)
            {
                result.Items = new List<CartItem>();
            }

            if (result.Coupons == null)
            {
                result.Coupons = new List<Coupon>();
            }
            if (result.Payments == null)
            {
                result.Payments = new List<Payment>();
            }
            // Curbside is not created here. A cart built in the else branch keeps it null, while a
            // deserialized cart has whatever the XML held.
            if (result.GuestInfo == null)
            {
                result.GuestInfo = new GuestViewModel();
            }

            // An item is refreshed from the store when it has no sold price or no name, or when
            // all four of its tax rates are zero. Items that have a price, a name and at least one
            // rate keep their saved values.
            foreach (CartItem ci in result.Items)
            {
                if (!ci.SoldPrice.HasValue || (ci.Name == null || (ci.TaxRate1 == 0 && ci.TaxRate2 == 0 && ci.TaxRate3 == 0 && ci.TaxRate4 == 0)))
                {
                    ci.SetStore(storeId);
                }
            }

            // Every coupon is rebound to the store on each load, whatever state it was saved in.
            foreach (Coupon coupon in result.Coupons)
            {
                coupon.SetStore(storeId);
            }

            return result;
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Get ordre type id
        /// </summary>
        public int OrderTypeId
        {
            // Read live from the owner profile rather than stored in the cart. EmptyCart sets it
            // to 0 on the in-memory profile, and after that Save and SaveToDb do nothing.
            get
            {
                return Owner.OrderTypeId;
            }
        }

        public Address ToAddress
        {
            // Fetches the owner's default address from the repository on every read, without
            // caching. Returns null when the profile has no default address.
            get
            {
                if (Owner.AddressDefault == null)
                {
                    return null;
                }
                else
                {
                    return Uow.Instance.RepoOf<Address>().GetById(Owner.AddressDefault.Value);
                }
            }
        }

        public Phone PhoneNumber
        {
            // Fetches the default phone on every read, like ToAddress, and returns null when the
            // profile has none.
            get
            {
                if (Owner.PhoneDefault == null)
                {
                    return null;
                }
                else
                {
                    return Uow.Instance.RepoOf<Phone>().GetById(Owner.PhoneDefault.Value);
                }
            }
        }

        public string Email
        {
            // Returns null for an empty value or one with no "@". A value such as "nameonly" gives
            // null, while "a@b" is returned unchanged.
            get
            {
                string v = Owner.Email;
                if (string.IsNullOrEmpty(v) || v.IndexOf("@") == -1)
                {
                    return null;
                }
                else
                {
                    return v;
                }
            }
        }




        /// <summary>
        /// Gets Store Object
        /// </summary>
        public Store Store
        {
            // Loads the store by the owner's default store id and caches it in _store. A cached
            // store is fetched again only when it is null or has an empty id. With no owner, no
            // default store or an empty default id, whatever is already cached is returned, which
            // may be null.
            get
            {
                if (this.Owner != null)
                {
                    if (this.Owner.StoreDefault != null)
                    {
                        if (this.Owner.StoreDefault != Guid.Empty)
                        {
                            if (this._store == null || this._store.id == Guid.Empty)
                            {
                                this._store = Uow.Instance.RepoOf<Store>().GetById(this.Owner.StoreDefault.Value);
                                if (this._store != null)
                                {
                                    Guid storeId = this._store.id;
                                    if (storeId.Equals(AppSettings.MasterStoreID))
                                    {
                                        this._store = Uow.Instance.RepoOf<Store>().GetById(this.Owner.StoreDefault.Value);
                                    }
                                }
                            }
                        }
                    }
                }

                return _store;
            }
        }
        /// <summary>
        /// Gets sub total.
        /// </summary>
        public decimal SubTotal
        {
            // Sums each item's SubTotal, and an empty list gives 0. Items must not be null, which
            // GetCart and the constructor ensure.
            get
            {
                if (Items.Any())
                {
                    return Items.Sum(c => c.SubTotal);
                }
                return 0;
            }
        }

        /// <summary>
        /// _Discount holds the summed coupon discount once Discount has computed a non-zero value.
        /// </summary>
        private decimal _SubTotal, _Discount;

        public decimal Discount
        {
            // Sums the non-null coupon discounts and keeps the result in _Discount. A value of
            // exactly 0 counts as not yet cached, so it is worked out again on each read until the
            // sum is non-zero. Once a non-zero sum is cached, this instance keeps returning it
            // even after coupons change.
            get
            {
                if (_Discount == 0)
                {
                    if (Coupons.Any())
                    {
                        _Discount = Coupons.Where(c => c.Discount != null).Sum(c => c.Discount).Value;
                    }
                }

                return _Discount;
            }
        }
        /// <summary>
        /// Gets total.
        /// </summary>
        public decimal Total
        {
            // Discount is added rather than subtracted, so coupon discounts enter as negative
            // amounts. For example 40.00 - 5.00 + 3.00 fees + 2.80 tax + 1.22 service fee = 42.02.
            // A cart with no items totals 0 even if coupons or a delivery charge exist.
            get
            {
                decimal result = 0;

                if (Items != null && Items.Count() > 0)
                {
                    result = Discount + SubTotal + Fees + Tax + CalculateServiceFee;
                }

                return result;
            }
        }
		
		/// <summary>
        /// Gets Cart total, doesn't include service fee amount.
        /// </summary>
        public decimal CartTotal
        {
            // Same sum as Total but without CalculateServiceFee. CreateOrder stores it as the
            // check Amount, while a single card payment is authorized for Total.
            get
            {
                decimal result = 0;

                if (Items != null && Items.Count() > 0)
                {
                    result = Discount + SubTotal + Fees + Tax;
                }

                return result;
            }
        }


        /// <summary>
        /// Gets Cart Food total.
        /// </summary>
        public decimal FoodTotal
        {
            // Gives the same value as CartTotal; only the order of the additions differs.
            get
            {
                decimal result = 0;

                if (Items != null && Items.Count() > 0)
                {
                    result = Discount + SubTotal + Tax + Fees;
                }

                return result;
            }
        }
        /// <summary>
        /// Gets tax.
        /// </summary>
        public decimal Tax
        {
            // Each of the four tax parts is rounded to cents on its own before they are added. The
            // sum can therefore differ by a cent from rounding the combined tax once.
            get
            {

                return (Tax1 + Tax2 + Tax3 + Tax4);
            }
        }

        /// <summary>
        /// Gets tax.
        /// </summary>
        public decimal Tax1
        {
            // Rates are multiplied directly, so a rate is a fraction. An item subtotal of 10.00 at
            // 0.0825 adds 0.825, and a -2.00 coupon taxed at the same rate subtracts 0.165, giving
            // 0.66. The delivery charge item, when present, is taxed here too.
            get
            {
                decimal result = 0;

                foreach (var item in Items)
                {
                    result += item.SubTotal * item.TaxRate1;
                }

                foreach (Coupon coupon in this.Coupons)
                {
                    result += ((coupon.Discount != null) ? coupon.Discount.Value * coupon.TaxRate1 : 0);
                }

                if (DeliveryCharge != null)
                {
                    result += DeliveryCharge.SubTotal * DeliveryCharge.TaxRate1;
                }

                return Math.Round(result, 2);
            }
        }

        /// <summary>
        /// Gets tax.
        /// </summary>
        public decimal Tax2
        {
            // Same sum as Tax1, using the second rate slot on items, coupons and the delivery
            // charge.
            get
            {
                decimal result = 0;

                foreach (var item in Items)
                {
                    result += item.SubTotal * item.TaxRate2;
                }

                foreach (Coupon coupon in this.Coupons)
                {
                    result += ((coupon.Discount != null) ? coupon.Discount.Value * coupon.TaxRate2 : 0);
                }

                if (DeliveryCharge != null)
                {
                    result += DeliveryCharge.SubTotal * DeliveryCharge.TaxRate2;
                }

                return Math.Round(result, 2);
            }
        }

        /// <summary>
        /// Gets tax.
        /// </summary>
        public decimal Tax3
        {
            // Same sum as Tax1, using the third rate slot.
            get
            {
                decimal result = 0;

                foreach (var item in Items)
                {
                    result += item.SubTotal * item.TaxRate3;
                }

                foreach (Coupon coupon in this.Coupons)
                {
                    result += ((coupon.Discount != null) ? coupon.Discount.Value * coupon.TaxRate3 : 0);
                }


                if (DeliveryCharge != null)
                {
                    result += DeliveryCharge.SubTotal * DeliveryCharge.TaxRate3;
                }


                return Math.Round(result, 2);
            }
        }

        /// <summary>
        /// Gets tax.
        /// </summary>
        public decimal Tax4
        {
            // Same sum as Tax1, using the fourth rate slot.
            get
            {
                decimal result = 0;

                foreach (var item in Items)
                {
                    result += item.SubTotal * item.TaxRate4;
                }

                foreach (Coupon coupon in this.Coupons)
                {
                    result += ((coupon.Discount != null) ? coupon.Discount.Value * coupon.TaxRate4 : 0);
                }

                if (DeliveryCharge != null)
                {
                    result += DeliveryCharge.SubTotal * DeliveryCharge.TaxRate4;
                }


                return Math.Round(result, 2);
            }
        }

        /// <summary>
        /// PLU from which DeliveryCharge builds its item. It is public and settable, so it is also
        /// written into the saved cart XML.
        /// </summary>
        public int DeliveryPlu { get; set; } = 814;
        private string DoorDashDeliveryId { get; set; }

        /// <summary>
        /// Cached delivery item. It is built once per instance, so a store or zone change after the
        /// first read keeps the first price and tax.
        /// </summary>
        private CartItem _deliveryCharge;

        /// <summary>
        /// Gets delivery charge.
        /// </summary>
        public CartItem DeliveryCharge
        {
            // Exists only for delivery orders; other order types get null, which makes Fees 0 and
            // removes delivery tax from Tax1 to Tax4. SetStore receives the zone tax rates so that
            // a delivery territory's rate can apply to the charge.
            get
            {
                if (this.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    if (_deliveryCharge == null)
                    {
                        _deliveryCharge = new CartItem(DeliveryPlu);
                        if (this.Store != null)
                        {
                            _deliveryCharge.SetStore(this.Store.id, true, this.OrderTypeId, this.ZoneTaxRates);
                        }
                    }
                    return _deliveryCharge;
                }

                return null;
            }
        }

        /// <summary>
        /// PLU from which ServiceFee builds its item; it has a settable default like DeliveryPlu.
        /// </summary>
        public int ServiceFeePlu { get; set; } = 3969;

        [Newtonsoft.Json.JsonIgnore]
        public CartItem ServiceFee
        {
            // Built fresh on each read from the first payment's type. Only one specific card
            // payment type returns an item, priced at CalculateServiceFee with quantity 1. The
            // result of FirstOrDefault is dereferenced, so at least one payment must exist.
            get
            {
                var paymentType = this.Payments.FirstOrDefault().PaymentType;

                if (paymentType == PaymentTypes.Clearent)
                {
                    var ci = new CartItem(ServiceFeePlu) { SoldPrice = CalculateServiceFee, Qty = 1, DefaultPrice = CalculateServiceFee, };

                    if (Store != null)
                    {
                        ci.SetStore(Store.id, true, OrderTypeId, this.ZoneTaxRates);
                    }

                    return ci;
                }

                return null;
            }
        }


        /// <summary>
        /// Gets fees.
        /// </summary>
        public decimal Fees
        {
            // Only the delivery charge counts as a fee. For delivery orders the fee equals that
            // item's SubTotal; otherwise it is 0.
            get
            {
                if (DeliveryCharge != null)
                    return DeliveryCharge.SubTotal;

                return 0;
            }
        }

        /// <summary>
        /// Gets the store open time.
        /// </summary>
        /// <param name="orderTypeId">The order type identifier.</param>
        /// <param name="date">The date.</param>
        /// <returns>The Store Time</returns>
        public TimeRange GetStoreHour(long orderTypeId, DateTime date, bool isfuture = false)
        {
            // Finds the opening window for a date. A store special hour for that date and order
            // type overrides the weekly schedule from storeOrderType. Any exception, including a
            // missing store or schedule, yields null, which ValidateServiceTime treats as closed.
            TimeRange result = null;
            try
            {
                // Weekly hours for the requested date. Their Start and End decide below whether an
                // overnight special hour from the day before should be used.
                var hour = GetStoreHourByDate(storeOrderType, date);
                StoreSpecialHour shour = Uow.Instance.RepoOf<StoreSpecialHour>().GetAll().Where(s => s.storeId == Store.id && s.Date.Date == date.Date && s.OrderTypeId == orderTypeId).FirstOrDefault();
                if (hour != null)
                {
                    // When the weekly range crosses midnight and today is the day it ends, the
                    // special hour is looked up for the day the range started instead.
                    if (hour.Start.Date < hour.End.Date)
                    {
                        if (DateTime.Now.Date == hour.End.Date)
                        {
                            shour = Uow.Instance.RepoOf<StoreSpecialHour>().GetAll().Where(s => s.storeId == Store.id && s.Date.Date == hour.Start.Date && s.OrderTypeId == orderTypeId).FirstOrDefault();
                        }
                    }
                }
                if (shour != null)
                {
                    if (!shour.Closed)
                    {

                        // A close time at or before the open time means an overnight window. For
                        // example, open 18:00 and close 02:00 give a range from 18:00 on the date
                        // to 02:00 the next day.
                        if (shour.CloseHour.Value <= shour.OpenHour.Value)
                        {
                            result = new TimeRange()
                            {
                                Start = date.Date.Add(shour.OpenHour.Value),
                                End = date.Date.Add(shour.CloseHour.Value.Add(TimeSpan.FromDays(1))),
                                Reason = shour.Reason.Name,
                            };
                        }
                        else
                        {
                            result = new TimeRange()
                            {
                                Start = date.Date.Add(shour.OpenHour.Value),
                                End = date.Date.Add(shour.CloseHour.Value),
                                Reason = shour.Reason.Name,
                            };
                        }
                        
                    }
                    else
                    {
                        // A closed special day returns a range with default Start and End, so no
                        // service time can fall inside it. The reason text, or "Store Closed",
                        // then becomes the warning.
                        result = new TimeRange()
                        {
                            Reason = shour.Reason != null? shour.Reason.Name:"Store Closed"
                        };
                    }
                }
                else if (hour != null)
                {
                    // With no special hour, yesterday's weekly range wins while it is still
                    // running. If yesterday ran 20:00 to 02:00, it is now 01:00, and the requested
                    // time minus a minute is before that 02:00 end, the caller gets yesterday's
                    // range. Passing isfuture turns this off.
                    TimeRange r = GetStoreHourByDate(storeOrderType, date);
                    TimeRange t = GetStoreHourByDate(storeOrderType, date.AddDays(-1));
                    if (t != null && DateTime.Now < t.End && date.AddMinutes(-1) < t.End && !isfuture)
                    {
                        r = t;
                    }
                    result = r;
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Gets the store hour by date.
        /// </summary>
        /// <param name="hour">The hour.</param>
        /// <param name="date">The date.</param>
        /// <returns>The store hours</returns>
        private TimeRange GetStoreHourByDate(StoreOrderTypeHour hour, DateTime date, bool isfuture = false)
        {
            // Picks the open and close times for the date's weekday from the order-type hours row.
            // The row must be non-null, or reading the weekday fields throws, which GetStoreHour's
            // catch turns into null.
            TimeSpan? start = null; TimeSpan? end = null;

            if (date.DayOfWeek == DayOfWeek.Sunday)
            {
                start = hour.SunOpen;
                end = hour.SunClose;
            }

            if (date.DayOfWeek == DayOfWeek.Monday)
            {
                start = hour.MonOpen;
                end = hour.MonClose;
            }

            if (date.DayOfWeek == DayOfWeek.Tuesday)
            {
                start = hour.TueOpen;
                end = hour.TueClose;
            }

            if (date.DayOfWeek == DayOfWeek.Wednesday)
            {
                start = hour.WedOpen;
                end = hour.WedClose;
            }

            if (date.DayOfWeek == DayOfWeek.Thursday)
            {
                start = hour.ThuOpen;
                end = hour.ThuClose;
            }

            if (date.DayOfWeek == DayOfWeek.Friday)
            {
                start = hour.FriOpen;
                end = hour.FriClose;
            }

            if (date.DayOfWeek == DayOfWeek.Saturday)
            {
                start = hour.SatOpen;
                end = hour.SatClose;
            }

            // Stays null when either time is missing for that weekday, which callers read as
            // closed that day.
            TimeRange result = null;

            if (start.HasValue && end.HasValue)
            {
                // End at or before start marks an overnight range. Both branches below push the
                // end one day ahead.
                if (end.Value <= start.Value)
                {
                    if (DateTime.Now.TimeOfDay < end.Value)
                    {
                        start = start.Value;
                        end = end.Value.Add(TimeSpan.FromDays(1));
                        result = new TimeRange()
                        {
                            Start = date.Date.Add(start.Value),
                            End = date.Date.Add(end.Value)
                        };
                    }
                    else
                    {
                        end = end.Value.Add(TimeSpan.FromDays(1));
                        result = new TimeRange()
                        {
                            Start = date.Date.Add(start.Value),
                            End = date.Date.Add(end.Value)
                        };
                    }
                }
                // Built from the end as shifted above, so 20:00 to 02:00 ends at 02:00 on the
                // next date.
                result = new TimeRange()
                {
                    Start = date.Date.Add(start.Value),
                    End = date.Date.Add(end.Value)
                };
            }
            return result;
        }

        private StoreOrderTypeHour _storeOrderType;

        /// <summary>
        /// Loaded once per instance for the current order type and store, then cached. A later
        /// change of OrderTypeId on the profile keeps the earlier row. It stays null while no store
        /// is known, so a later read tries again, and SingleOrDefault throws if two rows match.
        /// </summary>
        private StoreOrderTypeHour storeOrderType
        {
            get
            {
                if (_storeOrderType == null && Store != null)
                {
                    _storeOrderType = Uow.Instance.RepoOf<StoreOrderTypeHour>().GetAll().SingleOrDefault(o => o.OrderTypeId == OrderTypeId && o.StoreId == Store.id);
                }
                return _storeOrderType;
            }
        }

        public int? ServiceTime
        {
            // Uses the store's minutes for this order type, or the order type's default when there
            // is no store or no schedule row.
            get
            {
                if (Store != null && storeOrderType != null)
                {
                    return storeOrderType.ServiceTimeInMins;
                }
                return OrderType.DefaultServiceTime(OrderTypeId);
            }
        }

        public decimal MinOrder
        {
            // Returns 0 when there is no schedule row or no minimum set, so any non-negative net
            // amount meets it.
            get
            {
                if (storeOrderType == null || storeOrderType.MinOrder == null)
                {
                    return 0;
                }
                return storeOrderType.MinOrder.Value;
            }
        }

        public bool MinOrderIsMet
        {
            // Compares the subtotal plus the negative discount, without tax or fees. For example
            // 20.00 with a -3.00 coupon is 17.00, which fails an 18.00 minimum.
            get
            {
                return (SubTotal + Discount) >= MinOrder;
            }
        }

        /// <summary>
        /// Gets Css
        /// </summary>
        public string CssFormatString
        {
            get
            {
                return this.cssformatstring;
            }
        }

        /// <summary>
        /// Gets whether the order is over the store's online cash limit
        /// </summary>
        public bool OverOnlineCashLimit
        {
            // Uses the same net as MinOrderIsMet. Only an amount strictly above the limit counts
            // as over, so an amount equal to the limit passes; no row or no limit means never
            // over.
            get
            {
                if (storeOrderType == null || storeOrderType.OnlineCashLimit == null)
                {
                    return false;
                }
                return (SubTotal + Discount) > storeOrderType.OnlineCashLimit.Value;
            }
        }

        /// <summary>
        /// Gets or sets the table number
        /// </summary>
        public string TableNumber { get; set; }

        #endregion

        #region Payment Processor

        private string cssformatstring = @"
                                            body{font-family: Helvetica,Arial,sans-serif; height: 100%; clear: left; border: none;}
                                            .tdHeader{border: none; background-color: transparent; font-size: 12px; font-family: Helvetica,Arial,sans-serif; color: #99220c; border-bottom: 1px solid #e2e0d4; padding-bottom: 8px; margin-bottom: 10px;}
                                            .content{border: none}
                                            .inputText{font-size: large; background: #fff; border: 1px solid #ccc; padding: 2px 3px; font-size: 12px; color: #000; margin-bottom: 3px;}
                                            .selectOption{background-color: #f6f6f6; border: 1px solid #ccc; color: #000; font-size: 12px; line-height: 14px; padding: 1px 0; border-radius: 1px; margin-bottom: 3px;}
                                            .tdLabel{padding-right: 40px; font-size: 11px; font-weight: normal; color: #342a18; padding: 4px 0 0 0; margin-bottom: 10px;}
                                            .buttonEmbedded{color: #fff; background-color: #781214; border: 1px solid transparent; border-radius: 2px; font-family: 'blockfont'; font-weight: bold; line-height: 27px; text-decoration: none; border: none; border-radius: 10px;}
.buttonEmbedded:hover{color: #fff; background-color: #781214; border-color: transparent; font-size: 12px; height: 27px;}
.buttonEmbedded:visited{color: #fff; background-color: #781214; border-color: transparent; font-size: 12px; height: 27px;}
.buttonEmbedded:link{background-color: #781214;}
                                            .buttonCancel{color: #fff !important; background-color: #781214; border-radius: 10px; height: 34px; text-align: center; font-size: 12px; padding: 2px 12px !important; text-transform: uppercase; font-weight: bold; cursor: pointer; letter-spacing: 1px; display: inline-block; vertical-align: middle; line-height: 34px; text-decoration: none; font-family:'blockfont' !important; padding-right : 10px; padding-left: 10px;}
                                            .buttonCancel:hover{color: #fff; background-color: #781214;}";


        #endregion Private methods

        #region Static

        /// <summary>
        /// Save cart back to database.
        /// </summary>
        public void Save()
        {
            try
            {
                // Saving is skipped when the owner's order type is 0, the state EmptyCart leaves
                // behind. Otherwise the whole cart is serialized to XML and inserted or updated
                // under the owner id.
                if (this.OrderTypeId != 0)
                {

                    var cart = Uow.Instance.RepoOf<Cart>().GetById(this.id);
                    if (cart == null)
                    {
                        Uow.Instance.RepoOf<Cart>().Add(new Cart() { Id = this.id, Data = this.ToXml<ShoppingCart>() }, true);
                    }
                    else
                    {
                        cart.Data = this.ToXml<ShoppingCart>();
                        Uow.Instance.RepoOf<Cart>().Update(cart, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and not rethrown, so callers go on after a failed save. The
                // trace includes the store number and the result of ToString.
                string errormsg = string.Format("Cart Save Error: {0} \r\nStoreNumber: {1} \r\nCustomer: {2} \r\n{3}", ex.Message, this.Store.StoreNumber, this.Owner.id, ex.StackTrace);
                errormsg += this.ToString();
                Trace.TraceError(errormsg);

            }
        }

        /// <summary>
        /// Uses the same order-type guard and XML as Save, but hands a new Cart object to
        /// CartRepository.SaveToDb instead of loading the existing row first.
        /// </summary>
        public void SaveToDb()
        {
            try
            {
                if (this.OrderTypeId != 0)
                {

                    Uow.Instance.Repo<CartRepository>()
                        .SaveToDb(new Cart()
                            {
                                Id = this.id,
                                Data = this.ToXml<ShoppingCart>()
                            }, true);
                }
            }
            catch (Exception ex)
            {
                string errormsg = string.Format("Cart Save Error: {0} \r\nStoreNumber: {1} \r\nCustomer: {2} \r\n{3}", ex.Message, this.Store.StoreNumber, this.Owner.id, ex.StackTrace);
                Trace.TraceError(errormsg);
            }
        }
        #endregion

        #region Public 

        /// <summary>
        /// Moves the cart to another profile. When the ids differ, the old owner's row is deleted,
        /// Owner is swapped and Save writes the cart under the new id, but only if the new owner
        /// has an order type. With the same id nothing is deleted and the row is simply saved
        /// again.
        /// </summary>
        public void MigrateCart(UserProfile newOwner)
        {
            if (this.Owner.id != newOwner.id)
            {
                Uow.Instance.RepoOf<Cart>().Delete(this.Owner.id);


            }
            Owner = newOwner;
            // write XML to repository.
            Save();
        }

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void AddToCart(CartItem item, bool dealBuilder=false, int maxCoupons = 0, int oldItemIndex = 0)
        {
            // A new item gets a fresh id. An item that already has one keeps it, which is how
            // Update puts a replaced line back with the same id.
            if (item.Id == null || item.Id == Guid.Empty)
            {
                item.Id = Guid.NewGuid();
            }
            // The item is bound to the owner's default store, order type and zone rates before
            // merging. The cast throws if the profile has no default store.
            item.SetStore((Guid)Owner.StoreDefault, true, OrderTypeId, this.ZoneTaxRates);
            // Plain items, with no sub-items and no specialty, merge by PLU. Adding 2 of a PLU
            // already held with Qty 1 raises that line to 3, and the incoming item object is
            // dropped; a PLU not yet in the cart goes to the top.
            if (item.Items == null && item.SpecialtyItem == null)
            {
                CartItem existing = Items.Find(i => i.Plu == item.Plu);
                if (existing != null)
                {
                    existing.Qty += item.Qty;
                }
                else
                {
                    Items.Insert(0, item);
                }

            }
            else
            {
                // Items with sub-items or a specialty never merge. They are inserted at
                // oldItemIndex, which is 0 for a fresh add and the freed position when called from
                // Update.
                Items.Insert(oldItemIndex, item);
            }
            decimal amtbfr = item.SubTotal;

            // Deal-builder adds skip coupon re-evaluation and leave applied coupons as they were.
            // Every path ends by saving the cart.
            if (!dealBuilder)
            {
                this.ReEvaluateCoupon(null, maxCoupons);
            }
            Save();


        }

        /// <summary>
        /// Adds the specified coupon.
        /// </summary>
        /// <param name="coupon">The coupon.</param>
        public void AddCoupon(Coupon coupon, Guid GroupCouponId = default(Guid))
        {
            // Each added coupon gets a new id even if the caller set one. It is then evaluated
            // alone through the single-coupon path of ReEvaluateCoupon.
            coupon.Id = Guid.NewGuid();
            coupon.GroupCouponId = GroupCouponId;

            this.Coupons.Add(coupon);
            this.ReEvaluateCoupon(coupon.Id);


            // Afterwards the first coupon that has no group but does have a parent coupon is
            // attached to this group id. Only one such coupon is changed per call.
            if (Coupons.Find(c => c.GroupCouponId == Guid.Empty && c.SC.ParentCouponId != null) != null)
            {
                Coupons.Find(c => c.GroupCouponId == Guid.Empty && c.SC.ParentCouponId != null).GroupCouponId = GroupCouponId;
            }
            Save();
        }

        public void AddStats(UserStat userStats)
        {
            // Replaces the stats object and saves; AddUserStats later uses its id to find the
            // stored stats row.
            UserStats = userStats;

            Save();
        }

        /// <summary>
        /// Removes a specific coupon from the cart.
        /// </summary>
        /// <param name="plu">The coupon plu.</param>
        public void RemoveCoupon(int plu)
        {
            // Removes every coupon with this PLU together with all coupons descending from it
            // through parent links. Cart items linked to them are unlinked, not deleted.
            var coupon = Coupons.Where(c => c.SC.plu == plu).ToList();

            List<Coupon> removedcoupons = new List<Coupon>();
            foreach (var item in coupon)
            {
                removedcoupons.Add(item);
                // getCoupons appends the matched coupon's children, grandchildren and so on to
                // removedcoupons. The list is shared across matches, so later passes also go over
                // coupons removed earlier, and those Remove calls find nothing.
                getCoupons(item.SC.id, removedcoupons);
                foreach (Coupon cop in removedcoupons)
                {
                    if (cop != null)
                    {
                        this.Coupons.Remove(cop);
                    }
                    var linkedItems = Items.Where(it => it.CouponId == cop.Id);
                    foreach (CartItem it in linkedItems)
                    {
                        it.CouponId = null;
                    }
                }
            }

            // A full re-evaluation follows so the remaining coupons can claim the items that were
            // freed.
            ReEvaluateCoupon();
            Save();
        }

        private void getCoupons(long id, List<Coupon> removedcoupons)
        {
            // Starts the recursion with the direct children of the coupon whose SC id is given.
            SetChildCoupons(removedcoupons, Coupons.Where(c => c.SC.ParentCouponId == id && c.SC.ParentCouponId != null).ToList());
        }

        private void SetChildCoupons(List<Coupon> removedcoupons, List<Coupon> firstChildCoupons)
        {
            // Walks one level at a time: each level's coupons are recorded and their children are
            // gathered as the next level, stopping when a level is empty. With A the parent of B
            // and B the parent of C, starting from [B] records B and then C.
            List<Coupon> l = new List<Coupon>();
            foreach (Coupon item in firstChildCoupons)
            {
                removedcoupons.Add(item);
                l.AddRange(Coupons.Where(p => p.SC.ParentCouponId == item.SC.id && p.SC.ParentCouponId != null).ToList());
            }
            if (l.Count > 0)
            {
                SetChildCoupons(removedcoupons, l);
            }
        }

        /// <summary>
        /// Remove Coupon
        /// </summary>
        /// <param name="id"></param>
        public void RemoveCoupon(Guid id)
        {
            // Removes the coupon with this id and every coupon grouped under it. Unlike the PLU
            // overload, it also deletes the cart items linked to each removed coupon.
            Coupon coupon = Coupons.SingleOrDefault(c => c.Id == id);

            List<Coupon> couponForRemoval = new List<Coupon>();
            couponForRemoval.Add(coupon);
            couponForRemoval.AddRange(Coupons.FindAll(c => c.GroupCouponId == id).ToList());
            foreach (Coupon cop in couponForRemoval)
            {
                if (cop != null)
                {
                    this.Coupons.Remove(cop);
                }
                if (cop != null)
                {
                    CartItem linkedItem = Items.FirstOrDefault(it => it.CouponId == cop.Id);

                    // Removes one linked item per pass and stops when no item points at the coupon
                    // any more.
                    while (linkedItem != null)
                    {
                        Items.Remove(linkedItem);

                        linkedItem = Items.FirstOrDefault(it => it.CouponId == cop.Id);
                    }
                }
            }


            // If the promo code is still present more than once, every coupon with that code is
            // removed too.
            if (Coupons.FindAll(c => c.PromoCode.ToLower() == coupon.PromoCode.ToLower()).Count() > 1)
            {
                foreach (var cop in Coupons.FindAll(c => c.PromoCode.ToLower() == coupon.PromoCode.ToLower()))
                {
                    Coupons.Remove(cop);
                }
            }
            // The remaining coupons are reapplied from scratch and the cart is saved.
            ReEvaluateCoupon();
            Save();
        }

        /// <summary>
        /// updates the userinformation in the shopping cart as their information changes.
        /// </summary>
        /// <param name="newItem"></param>
        public void Update(CartItem newItem, int maxCoupons = 0)
        {
            // Replaces the line with the same id. Its position is remembered, the old line is
            // removed and its coupon re-evaluated, and AddToCart then inserts the new item at that
            // position; plain items merge by PLU instead.
            CartItem existing = this.Items.Find(c => c.Id == newItem.Id);
            int index = this.Items.IndexOf(existing);
            if (existing != null)
            {
                this.Items.Remove(existing);
                if (existing.CouponId != null)
                {
                    ReEvaluateCoupon(existing.CouponId);
                }

            }
            this.AddToCart(newItem, false, maxCoupons, index);
        }

        /// <summary>
        /// Removes from cart.
        /// </summary>
        /// <param name="id">The specific id.</param>
        public void RemoveFromCart(Guid id)
        {
            // An unknown id changes nothing and skips the save. Otherwise the removed item's
            // coupon is evaluated alone, then all coupons are re-evaluated, and the cart is saved.
            var item = Items.Find(c => c.Id == id);
            if (item != null)
            {
                Items.Remove(item);

                if (item.CouponId.HasValue)
                {
                    ReEvaluateCoupon(item.CouponId);
                }

                ReEvaluateCoupon();
                Save();
            }
        }

        public void RemoveMovieFromCart()
        {
            // Matches item names containing MOVIE in any letter case and removes one item per
            // pass. Coupons are re-evaluated and the cart saved after each removal, so three movie
            // items mean three saves. Every item name must be non-null for the test.
            while (Items.Any(x => x.Name.ToUpper().Contains("MOVIE")))
            {
                var item = Items.Where(c => c.Name.ToUpper().Contains("MOVIE")).FirstOrDefault();
                if (item != null)
                {
                    Items.Remove(item);

                    if (item.CouponId.HasValue)
                    {
                        ReEvaluateCoupon(item.CouponId);
                    }

                    ReEvaluateCoupon();
                    Save();
                }
            }
        }

        public void ValidateServiceTime()
        {
            // Sets ServiceTimeWarning to a resource key or a reason text, or clears it when the
            // time is acceptable. With no store, the previous warning is left untouched.
            if (this.Store == null)
            {
                return;
            }

            DateTime? serviceTime = this.IntendedServiceTime;
            // Without an intended time, the current time in the store's time zone is checked, as
            // for an order wanted now. An intended time earlier than that is rejected before any
            // slot or hours lookup.
            if (serviceTime == null)
            {
                serviceTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone);
            }
            else if (serviceTime.Value < DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone))
            {
                this.ServiceTimeWarning = "ServiceTimeShouldBeAFutureTime";
                return;
            }

            // The slot test uses one minute past the service time. For a blocked slot 18:00 to
            // 18:15, a request at 17:59 tests 18:00 and is blocked, while 18:15 tests 18:16 and
            // passes.
            DateTime tstime = serviceTime.Value.AddMinutes(1);

            // The database query keeps only slots that start no earlier than the block length
            // before the test time. The exact containment test then runs in memory on the next
            // line.
            List<StoreTimeSlotValues> slots = Uow.Instance.RepoOf<StoreTimeSlotValues>().GetAll().Where(s => s.StoreId == Store.id && s.OrderTypeId == this.OrderTypeId && s.BlockSlotTime >= DbFunctions.AddMinutes(tstime, -s.BlockSlotTimeMinutes)).Distinct().ToList();
            slots = slots.Where(s => tstime >= s.BlockSlotTime && tstime <= s.BlockSlotTimeEnd).ToList();
            if (slots.Any())
            {
                this.ServiceTimeWarning = "ServiceTimeSlotIsFull";
                return;
            }
			
            // A time inside the day's hours clears the warning. A time before the range that falls
            // on a different calendar day from the range start is checked again against the
            // previous day's hours, to catch overnight shifts.
            var hour = GetStoreHour(OrderTypeId, serviceTime.Value);
            if (hour != null)
            {
                if (serviceTime.Value >= hour.Start && serviceTime.Value <= hour.End)
                {
                    this.ServiceTimeWarning = null;
                    return;
                }
                else if (serviceTime.Value < hour.Start && serviceTime.Value.Date != hour.Start.Date)
                {
                    hour = (GetStoreHour(OrderTypeId, serviceTime.Value.AddDays(-1)));
                    if (hour != null && serviceTime.Value >= hour.Start && serviceTime.Value <= hour.End)
                    {
                        this.ServiceTimeWarning = null;
                        return;
                    }
                }
            }
            // Outside the hours, the warning is a delivery or store-closed key.
            if (OrderTypeId == (int)OrderTypes.Delivery)
            {
                this.ServiceTimeWarning = "DeliveryNotAvailable";
            }
            else
            {
                this.ServiceTimeWarning = "StoreClosed";
            }

            // The hour's reason text replaces that key when present, for example the reason from a
            // closed special day.
            if (hour != null && !String.IsNullOrEmpty(hour.Reason))
            {
                this.ServiceTimeWarning = hour.Reason;
            }
        }

        /// <summary>
        /// Re validate Coupons
        /// </summary>
        public void ReValidateCoupons()
        {
            // Collects the PLUs of coupons that CouponValidator reports as not current for the
            // intended time, shown by a non-null result. They are removed after the loop, because
            // RemoveCoupon changes Coupons and cannot run while it is being enumerated.
            List<int> couponsToRemove = new List<int>();
            foreach (var coupon in Coupons)
            {
                var valCouponResult = CouponValidator.IsCouponCurrent(coupon.SC, this.IntendedServiceTime);
                if (valCouponResult != null)
                {
                    couponsToRemove.Add(coupon.SC.plu);
                }
            }
            foreach (var pluToRemove in couponsToRemove)
            {
                RemoveCoupon(pluToRemove);
            }
        }

        /// <summary>
        /// Once Call into here, the cart goes through every item and applies coupons, if theey are valid.
        /// This does NOT re-check the validity of coupons, that must be checked before calling into here.
        /// </summary>
        public void ReEvaluateCoupon(Guid? id = null, int maxCoupons = 0)
        {
            //If id is null, we are doing a full search of all the coupons
            if (id == null)
            {
                // Full pass: every item's coupon link is cleared, each coupon is reapplied from
                // the highest Qty down, and repeatable coupons are cloned while they keep earning
                // a discount. Clones and drops go into these lists and reach Coupons only after
                // the loop, because the loop enumerates Coupons.
                List<Coupon> newCoupons = new List<Coupon>();
                List<Coupon> notApplicableCoupons = new List<Coupon>();

                //Start fresh each time..
                Items.ForEach(s => s.CouponId = null);

                foreach (var coupon in Coupons.OrderByDescending(c => c.Qty))
                {
                    // After the reset no item holds a coupon id, so the last test passes unless an
                    // earlier TryApplyCoupon call in this loop linked items to this coupon's id.
                    if (coupon.ApplyAll || coupon.SC.coupon_type_id == 6 || coupon.SC.coupon_type_id == 7 || !Items.Any(i => i.CouponId == coupon.Id)) // reset check for cross sell. 6 and 7 is for cross selling and store credit. they dont need to be applied
                    {
                        CouponValidator.TryApplyCoupon(this, coupon);
                    }

                    //check if this is copied deal item coupon
                    if (coupon.Discount == null && coupon.SC.coupon_type_id == 10 && coupon.Copied)
                    {
                        // A copied type-10 coupon that earned no discount is marked for removal
                        // after the loop and is not cloned.
                        notApplicableCoupons.Add(coupon);
                        continue;
                    }

                    Coupon lastCoupon = coupon;
                    // Clones repeat while the latest one is not apply-all, is not type 6, allows
                    // multiples and has a discount of zero or less. A null discount compares false
                    // and ends the loop. With three eligible items, a repeatable coupon may end up
                    // as the original plus two clones before a clone finds nothing more.
                    while (!lastCoupon.ApplyAll && lastCoupon.SC.coupon_type_id != 6 && lastCoupon.SC.allowed_multiple && lastCoupon.Discount <= 0)
                    {
                        Coupon newIterCoupon = coupon.Copy();
                        newIterCoupon.Id = Guid.NewGuid();

                        // A clone is tried only while every coupon sharing this promo code already
                        // has at least one linked item. If any has none, the clone gets a null
                        // discount, which ends the loop and keeps the clone out of the cart.
                        var sameCouponGuids = Coupons.Where(x => x.SC.promocode == coupon.SC.promocode).Select(x => x.Id).ToList();
                        bool reallowed = true;

                        foreach (Guid sameCoupon in sameCouponGuids)
                        {
                            var cartItems = Items.Where(x => x.CouponId == sameCoupon).ToList();
                            if (cartItems.Count == 0)
                            {
                                reallowed = false;
                                break;
                            }
                        }

                        if (reallowed == true)
                        {
                            CouponValidator.TryApplyCoupon(this, newIterCoupon, maxCoupons);
                        }
                        else
                        {
                            newIterCoupon.Discount = null;
                        }

                        if (newIterCoupon.Discount <= 0)
                        {
                            // A type-11 clone that has a parent coupon joins the group held in
                            // CurrentCouponId.
                            if (newIterCoupon.SC.coupon_type_id == 11)
                            {
                                if (newIterCoupon.SC.ParentCouponId != null)
                                {
                                    newIterCoupon.GroupCouponId = CurrentCouponId;
                                }
                            }

                            newCoupons.Add(newIterCoupon);
                        }

                        lastCoupon = newIterCoupon;
                    }
                }

                foreach (Coupon c in newCoupons)
                {
                    Coupons.Add(c);
                }

                foreach (Coupon c in notApplicableCoupons)
                {
                    Coupons.Remove(c);
                }
            }
            else
            {
                //We only need to evaluate this ONE coupon, and add it to the existing coupons..
                var coupon = Coupons.SingleOrDefault(c => c.Id == id.Value);

                //The id is re-used so the collection can have multiple coupons added if necessary
                if (this.Coupons.Count(c => c.PromoCode.ToLower() == coupon.PromoCode.ToLower()) > 1)
                {
                    // Single-coupon path: if the promo code already appears more than once,
                    // RemoveCoupon(Guid) first removes this coupon, its group and its linked
                    // items. That overload also runs its own full re-evaluation and save.
                    RemoveCoupon(coupon.Id);
                }

                CouponValidator.TryApplyCoupon(this, coupon);

                // A coupon that earned no discount is dropped when another coupon with the same
                // PLU is present, so a duplicate that cannot apply is not kept.
                if (coupon.Discount == null && this.Coupons.Count(c => c.SC.plu == coupon.SC.plu) > 1)
                {
                    this.Coupons.Remove(coupon);
                }

                // Here a repeat needs a strictly negative discount, while the full pass also
                // continues on zero. Repeats run only while the cart holds more than one coupon,
                // and each clone with a negative discount is added.
                while (this.Coupons.Count > 1 && !coupon.ApplyAll && coupon.SC.allowed_multiple && coupon.Discount < 0)
                {
                    coupon = coupon.Copy();
                    coupon.Id = Guid.NewGuid();

                    CouponValidator.TryApplyCoupon(this, coupon);

                    if (coupon.Discount < 0)
                    {
                        this.Coupons.Add(coupon);
                    }
                }
            }
        }

        public void EmptyCart()
        {
            //Check for One time Use Promo codes

           var pcoupons = this.Coupons.Where(i => !string.IsNullOrEmpty(i.SingleUseCode));
            // Matches a one-time code on its single-use code, the current store and its promo
            // code. Only codes that are found are updated and saved at once.
            foreach (var coupon in pcoupons)
            {
				// Single-use codes are marked redeemed by this owner before the cart is cleared.
				// The Store property loads the store when it was not read yet.
				var code = Uow.Instance.RepoOf<OneTimeUsePromoCode>().Get(a => a.SingleUseCode.Equals(coupon.SingleUseCode) && a.StoreId == this.Store.id && a.PromoCode.Equals(coupon.PromoCode)).FirstOrDefault();
				if(code != null)
				{
					code.CustomerId = this.Owner.id;
					code.IsRedeem = true;
					Uow.Instance.RepoOf<OneTimeUsePromoCode>().Update(code, true);
				}              
            }
            
            // All in-memory state is then reset, and the in-memory profile's order type is set to
            // 0 so later Save calls do nothing. The stored cart row is deleted, and the cached
            // store is dropped so the next read loads it again.
            this.Items.Clear();
            this.Coupons.Clear();
            this.Payments.Clear();
            this.UserStats = null;
            this.GuestInfo = null;
            this.IntendedServiceTime = null;

            this.Owner.OrderTypeId = 0;

            Uow.Instance.RepoOf<Cart>().Delete(id, true);
            this._store = null;
        }

        /// <summary>
        /// Process the cart.
        /// </summary>
        /// <returns></returns>
        public long Checkout(string ipAddress, string userAgent, bool checkStore = false, bool ChargeCC =false)
        {
            // Returns 0 when any payment fails validation, with the errors left on the payments.
            // It returns a fixed number when the setting that blocks order sending is on, and
            // otherwise the new check id.
            bool validatePaymentsCompleted = false;
            try
            {


                if (!ValidatePayments(checkStore,ChargeCC))
                {
                    return 0; //may return a payment error message..
                }
                else
                {
                    // This flag is set only after payments were authorized, so an exception from
                    // guest creation or CreateOrder voids them all in the catch.
                    validatePaymentsCompleted = true;
                    // GetCart and the constructor both create GuestInfo, so this runs for any cart
                    // whose GuestInfo was not cleared, signed-in owners included.
                    if (this.GuestInfo != null)
                    {
                        this.CreateGuestUser();
                    }
                    if (AppSettings.TestPreventOrderSend)
                    {
                        return 99999999999;
                    }
                    else
                    {
                        return CreateOrder(ipAddress, userAgent);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Shopping Cart Checkout Error: {0} \r\nStoreNumber: {1} \r\nCustomer: {2} \r\n{3}", ex.Message, this.Store.StoreNumber, this.Owner.id, ex.StackTrace) + System.Environment.NewLine;
                if (ex.InnerException != null)
                {
                    msg += "Inner Exception " + ex.InnerException.ToString() + System.Environment.NewLine;
                }
                var st = new StackTrace(ex, true);
                //Get the outermost stack frame
                var frame = st.GetFrame(st.FrameCount - 1);

                //Get the file line number from the stack frame
                var line = frame.GetFileLineNumber();
                msg += "Strack Frame" + frame.ToString() + System.Environment.NewLine;
                msg += "Error Line" + line.ToString() + System.Environment.NewLine;
                Trace.TraceError(msg);
                // Every payment is voided with the order-error flag, which also sets each
                // payment's Error to a resource message. The exception is then mailed to support
                // and rethrown.
                if (validatePaymentsCompleted)
                {
                    foreach (var payment in Payments)
                    {
                        VoidPayment(payment, true);
                    }
                }
                ex.Source = msg;
                new BriveVex.Mailers.UserMailer().ExceptionEmail(AppSettings.DevSupportEmailAddress, "Exception at Checkout Process in Store: " + this.Store.StoreNumber + " Store Id " + this.Store.id.ToString(), msg).SendAsync();

                throw ex;
            }
        }

        #region HPS
        /// <summary>
        /// Builds the gateway request from either the address-verification settings or the normal
        /// settings, sends it and returns the raw response text. Errors are passed on to the
        /// caller.
        /// </summary>
        public string LoadHostedPaymentResponse(HostedPaymentConnect paymentGateway, bool isAVS, bool isMobile)
        {
            string strResponse = string.Empty;
            try
            {
                XDocument lsXML = null;

                if (isAVS)
                    lsXML = paymentGateway.LoadAVSSettings();
                else
                    lsXML = paymentGateway.LoadSettings();

                strResponse = paymentGateway.SendRequest(lsXML, isMobile);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return strResponse;
        }

        /// <summary>
        /// Sends the gateway's reversal request and returns the raw response; a null gateway
        /// returns an empty string without sending anything.
        /// </summary>
        public string ReverseTransaction(HostedPaymentConnect paymentGateway, bool isMobile)
        {
            string strResponse = string.Empty;
            try
            {
                if (paymentGateway != null)
                {
                    XDocument lsXML = paymentGateway.LoadTransactionReversalSettings();
                    strResponse = paymentGateway.SendRequest(lsXML, isMobile);
                }
                return strResponse;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// Undoes one authorized payment through the service that matches its type and whether the
        /// store's processor is hosted. Non-hosted cards get a pre-auth reversal, hosted cards a
        /// void by record number and token, and gift cards a void sale. A failed first attempt is
        /// traced and tried once more. No void call is made for cash or other types. With
        /// createOrderError set, Error gets a cash or non-cash resource message. Exceptions are
        /// only traced.
        /// </summary>
        private void VoidPayment(Payment p, bool createOrderError = false)
        {
            try
            {
                if (p.PaymentType == PaymentTypes.CreditCard && !this.Store.OnlineCreditProcessor.IsHosted)
                {
                    var response = CreditService.CreditCardPreAuthReverse(p.Id.ToString(), p.Amount, p.RecordNo, p.TranInfo);
                    if (response.Error != null)
                    {
                        Trace.TraceError("CreditCardPreAuthReverse Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);

                        //re-try
                        response = CreditService.CreditCardPreAuthReverse(p.Id.ToString(), p.Amount, p.RecordNo, p.TranInfo);
                        if (response != null)
                        {
                            Trace.TraceError("CreditCardPreAuthReverse 2nd try Failed: " + response.Error + Environment.NewLine
                                + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        }
                    }
                }
                if (p.PaymentType == PaymentTypes.CreditCard && this.Store.OnlineCreditProcessor.IsHosted)
                {
                    var response = GenericHostedPaymentService.PaymentVoid(p.RecordNo.ToString(), p.PaymentToken);
                    if (response.Error != null)
                    {
                        Trace.TraceError("CreditCardPreAuthReverse Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        response = GenericHostedPaymentService.PaymentVoid(p.RecordNo.ToString(), p.PaymentToken);
                        if (response != null)
                        {
                            Trace.TraceError("CreditCardPreAuthReverse 2nd try Failed: " + response.Error + Environment.NewLine
                                + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        }
                    }
                }
                if (p.PaymentType == PaymentTypes.GiftCard && !this.Store.OnlineGiftProcessor.IsHosted)
                {
                    var response = GiftService.GiftCardVoidSale(p.Id.ToString(), p.Amount, p.TranInfo);
                    if (response.Error != null)
                    {
                        Trace.TraceError("GiftCardVoidSale Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        //re-try
                        response = GiftService.GiftCardVoidSale(p.Id.ToString(), p.Amount, p.TranInfo);
                        if (response != null)
                        {
                            Trace.TraceError("GiftCardVoidSale 2nd try Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        }
                    }
                }
                if (p.PaymentType == PaymentTypes.GiftCard && this.Store.OnlineGiftProcessor.IsHosted)
                {
                    // RecordNo must parse as a long here; a non-numeric value throws and ends in
                    // the catch, which only traces it.
                    var response = GiftCardPaymentConnectService.Void(long.Parse(p.RecordNo), this.Store.HeartLandPrivateKey);
                    if (response.Error != null)
                    {
                        Trace.TraceError("GiftCardVoidSale Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        //re-try
                        response = GiftCardPaymentConnectService.Void(long.Parse(p.RecordNo), this.Store.HeartLandPrivateKey);
                        if (response != null)
                        {
                            Trace.TraceError("GiftCardVoidSale 2nd try Failed: " + response.Error + Environment.NewLine
                            + "Store:" + this.Store.StoreNumber + ", InvoiceNo:" + p.Id.ToString() + ", RecordNo: " + p.RecordNo + ", TranInfo: " + p.TranInfo);
                        }
                    }
                }


                if (createOrderError)
                {
                    if (p.PaymentType != PaymentTypes.Cash)
                    {
                        p.Error = ResourceManager.Instance["Resource"]["CreateOrderError"];
                    }
                    else
                    {
                        p.Error = ResourceManager.Instance["Resource"]["CreateCashOrderError"];

                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }


        /// <summary>
        /// Inserts or updates a profile with the cart owner's id from the guest form. The email
        /// stored is the typed email followed by an underscore and the cart id, so it differs from
        /// one cart owner to the next. EmailConfirmed and EmailValidated start false.
        /// </summary>
        private bool CreateGuestUser()
        {
            if (this.GuestInfo != null)
            {
                var user = new UserProfile()
                {
                    id = this.Owner.id,
                    LastName = this.GuestInfo.LastName,
                    FirstName = this.GuestInfo.FirstName,
                    Email = this.GuestInfo.Email + "_" + this.id.ToString(),
                    EmailConfirmed = false,
                    OrderTypeId = this.OrderTypeId,
                    StoreDefault = Store.id,
                    PromotionOptIn = this.GuestInfo.PromotionOptIn,
                    EmailValidated = false,
                };

                // Delivery guests take the owner's current default address, so ToAddress must not
                // be null for a delivery order.
                if (this.OrderTypeId == (int)OrderTypes.Delivery)
                {
                    user.AddressDefault = this.ToAddress.id;
                }

                // Both queries look up the same row, because the cart id is the owner id; the
                // catch just retries the lookup through Owner.
                bool userExists = false;
                try
                {
                    userExists = Uow.Instance.RepoOf<UserProfile>().Get(x => x.id == this.id).FirstOrDefault() != null;
                }
                catch (Exception)
                {
                    userExists = Uow.Instance.RepoOf<UserProfile>().Get(x => x.id == this.Owner.id).FirstOrDefault() != null;
                }

                    if (userExists)
                    {
                        Uow.Instance.RepoOf<UserProfile>().Update(user, true);
                    }
                    else
                    {
                        Uow.Instance.RepoOf<UserProfile>().Add(user, true);
                    }
               

                #region AddPhone
                // Numbers of ten or more characters split into a three-character area code and the
                // rest, then a hyphen goes after the first three remaining characters. For example
                // 0123456789 becomes area 012 and number 345-6789. A shorter value keeps all its
                // characters and is also split at three, so it needs at least three.
                if (this.GuestInfo.PhoneNumber != null)
                {
                    var phone = new Phone()
                    {
                        AreaCode = (this.GuestInfo.PhoneNumber.Length >= 10 ? this.GuestInfo.PhoneNumber.Substring(0, 3) : ""),
                        Number = (this.GuestInfo.PhoneNumber.Length >= 10 ? this.GuestInfo.PhoneNumber.Substring(3, this.GuestInfo.PhoneNumber.Length - 3) : this.GuestInfo.PhoneNumber),
                        Type = "Home",
                        CountryCode = "1",
                        UserId = user.id,
                        LastUpdatedOn = DateTime.Now,
                    };
                    phone.Number = string.Format("{0}-{1}", phone.Number.Substring(0, 3), phone.Number.Substring(3));

                    // An existing phone with the same area code, number and owner is updated in
                    // place by copying its id. Otherwise a new row is added.
                    var validatePhoneByNumber = Uow.Instance.RepoOf<Phone>().Get(p => p.AreaCode == phone.AreaCode && p.Number == phone.Number && p.UserId == phone.UserId).FirstOrDefault();
                    if (validatePhoneByNumber != null)
                    {
                        phone.id = validatePhoneByNumber.id;
                        Uow.Instance.RepoOf<Phone>().Update(phone, true);
                    }
                    else
                    {
                        Uow.Instance.RepoOf<Phone>().Add(phone, true);
                    }

                    user.PhoneDefault = phone.id;
                }
                #endregion

                // The profile is saved again to store the default phone. MigrateCart then writes
                // the cart again under the same id, and the new profile carries the cart's order
                // type, so the save goes ahead.
                Uow.Instance.RepoOf<UserProfile>().Update(user, true);

                //update cart userid
                this.MigrateCart(user);

            }


            return true;
        }


        /// <summary>
        /// Gets whether a token should be generated at time of order or not.
        /// </summary>
        [NotMapped]
        [XmlIgnore]
        private bool IsGenerateMultiToken
        {
            // True when the intended time is more whole days away than the store's offset. With an
            // offset of 2, a time 3 days and 5 hours ahead gives Days 3 and returns true, while 2
            // days and 23 hours gives 2 and returns false. No intended time means false.
            get
            {
                bool result = false;

                if (IntendedServiceTime.HasValue)
                {
                    TimeSpan day = IntendedServiceTime.Value - DateTime.Now;
                    if (day.Days > Store.MultiTokenOffSetDays)
                    {
                        result = true;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Masks a payment token for logging
        /// </summary>
        private static string MaskToken(string token)
        {
            // Keeps only the last four characters after "****". Tokens of four characters or fewer
            // become just "****", and null or empty tokens are returned as they are.
            return string.IsNullOrEmpty(token) ? token : "****" + (token.Length > 4 ? token.Substring(token.Length - 4) : "");
        }

        /// <summary>
        /// Processes Payment
        /// </summary>
        /// <returns></returns>
        private bool ValidatePayments(bool checkStore = false, bool chargeCC = false)
        {
            int counter = 0;
            // Returns false without a payment list. Processing stops at the first payment that
            // already has an Error, and any error at the end voids the other authorized payments.
            if (Payments == null)
            {
                return false;
            }

            //this is the case where only one payment has been selected (i.e 'Visa' or 'Gift Card'), 
            //and we need to change it to be 'CreditCard' and the amount is the total amount entered.
            if (Payments.Count == 1)
            {
                // A single non-cash payment is set to the full Total, service fee included; a
                // single cash payment keeps its own amount.
                if (Payments.First().PaymentType != PaymentTypes.Cash)
                {
                    Payments.First().Amount = Total;
                }
            }

            //this will merge together the splits if the card number is the same.
            if (Payments.Count > 1)
            {
                // Two card payments with the same card number are merged into the first. The first
                // payment gets the second's amount added to its own and the second entry is dropped.
                if (Payments.Where(s => s.PaymentType == PaymentTypes.CreditCard).Count() > 1)
                {
                    // Only the first two entries are compared, whichever types they hold. With
                    // card A for 20.00 and card A again for 15.00, they become one payment of
                    // 35.00 and the second entry is removed.
                    if (Payments[0].CardNo == Payments[1].CardNo)
                    {
                        Payments[0].Amount += Payments[1].Amount;
                        Payments.RemoveAt(1);
                    }
                }
            }


            foreach (Payment p in Payments)
            {
                try
                {


                    counter++;
                    // A tip larger than the amount fails the payment; amount 20.00 with a 25.00
                    // tip sets an error that shows 20.00 as currency.
                    if (p.Tip > 0 && p.Tip > p.Amount)
                    {
                        p.Error = "Tip amount can not be greater than " + p.Amount.ToString("c");
                    }
                    // Breaking here leaves later payments unprocessed, and the error triggers the
                    // reversal at the end.
                    if (p.Error != null) //we don't allow any parts of the order to fail.
                    {
                        break;
                    }

                    // A new id doubles as the invoice number sent to the processor in the calls
                    // below and in VoidPayment.
                    if (p.Id == Guid.Empty)
                    {
                        p.Id = Guid.NewGuid();
                    }


                    // Non-hosted gift card: a balance check, then a sale that does not allow
                    // insufficient funds. A balance below the amount fails with the balance in the
                    // message. Processor errors are looked up in the error-message table, and the
                    // raw error is used when there is no entry.
                    if (p.PaymentType == PaymentTypes.GiftCard && !this.Store.OnlineGiftProcessor.IsHosted)
                    {
                        GiftCardResponse response = GiftService.GiftCardBalanceCheck(p.Id.ToString(), p.CardNo);
                        if (response.Error == null)
                        {
                            if (response.Balance < p.Amount)
                            {
                                p.Error = String.Format(ResourceManager.Instance["Resource"]["NotEnoughBalanceInCard"], response.Balance);
                            }
                            else
                            {
                                response = GiftService.GiftCardNoNSFSale(p.Id.ToString(), p.CardNo, p.Amount);
                                if (response.Error == null)
                                {
                                    p.TranInfo = response.TranInfo;
                                    p.TranLog = response.ResponseXml;
                                }
                                else
                                {
                                    p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][response.Error];
                                    if (p.Error == null)
                                    {
                                        p.Error = response.Error;
                                    }
                                }
                            }
                        }
                        else
                        {
                            p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][response.Error];
                            if (p.Error == null)
                            {
                                p.Error = response.Error;
                            }
                        }
                    }


                    // Non-hosted card: pre-authorization only. The record number and transaction
                    // info are kept so VoidPayment can reverse the authorization.
                    if (p.PaymentType == PaymentTypes.CreditCard && !this.Store.OnlineCreditProcessor.IsHosted)
                    {
                        CreditCardResponse response = CreditService.CreditCardPreAuth(p.Id.ToString(), p.CardNo, p.CCV, p.CartExpDate, p.Amount, p.Zip, p.BillingAddress, checkStore);
                        if (response.Error != null)
                        {
                            p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][response.Error];
                            if (p.Error == null)
                            {
                                p.Error = response.Error;
                            }
                        }
                        else
                        {
                            p.RecordNo = response.RecordNo;
                            p.TranInfo = response.TranInfo;
                            p.TranLog = response.ResponseXml;
                            p.CardType = response.CardType;
                        }
                    }

                    // Hosted gift card: a balance check, then a charge, each written to the card
                    // log. An approved charge is copied into the payment by
                    // SaveGiftCardResponseInPayment.
                    if (p.PaymentType == PaymentTypes.GiftCard && this.Store.OnlineGiftProcessor.IsHosted)
                    {
                        p.CardType = CardTypes.GiftCard;
                        GiftTransactionResponse giftCardBalanceResponse = GiftCardPaymentConnectService.GetBalance(p.CardNo, p.PIN, this.Store.HeartLandPrivateKey);
                        SaveCCLog(p, giftCardBalanceResponse.ToXml<GiftTransactionResponse>(), giftCardBalanceResponse.RawResponse, giftCardBalanceResponse.RawRequest, giftCardBalanceResponse.RawRequestDateTime, giftCardBalanceResponse.RawResponseDateTime);

                        if (giftCardBalanceResponse.Status == ResponseStatus.Approved)
                        {
                            if (giftCardBalanceResponse.BalanceAmount < p.Amount)
                            {
                                p.Error = String.Format(ResourceManager.Instance["Resource"]["NotEnoughBalanceInCard"], giftCardBalanceResponse.BalanceAmount);
                            }
                            else
                            {
                                GiftTransactionResponse giftCardChargeResponse = GiftCardPaymentConnectService.Charge(p.CardNo, p.PIN, this.Store.HeartLandPrivateKey, p.Amount, "USD");
                                SaveCCLog(p, giftCardChargeResponse.ToXml<GiftTransactionResponse>(), giftCardChargeResponse.RawResponse, giftCardChargeResponse.RawRequest, giftCardChargeResponse.RawRequestDateTime, giftCardChargeResponse.RawResponseDateTime);

                                if (giftCardChargeResponse.Status == ResponseStatus.Approved)
                                {
                                    this.SaveGiftCardResponseInPayment(p, giftCardChargeResponse);
                                }
                                else
                                {
                                    p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][giftCardChargeResponse.ErrorText];
                                    if (p.Error == null)
                                    {
                                        p.Error = giftCardChargeResponse.ErrorText;
                                    }

                                    Trace.WriteLine(string.Format("HPS Response Store {0} - Customer id {1} - Server Date time {2} {3} - Request Token {4} Amount {5} Zip {6} {7}  - Respone {8} ", this.Store.id, this.Owner.id, DateTime.Now, Environment.NewLine, MaskToken(p.PaymentToken), p.Amount, p.Zip, Environment.NewLine, p.Error.ToJson()));
                                    SaveCCLog(p, giftCardChargeResponse.ToXml<GiftTransactionResponse>(), giftCardChargeResponse.RawResponse, giftCardChargeResponse.RawRequest, giftCardChargeResponse.RawRequestDateTime, giftCardChargeResponse.RawResponseDateTime);
                                }
                            }
                        }
                        else
                        {
                            p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][giftCardBalanceResponse.ErrorText];
                            if (p.Error == null)
                            {
                                p.Error = giftCardBalanceResponse.ErrorText;
                            }
                        }
                    }

                    // Hosted card. onlyAVS stays true unless a saved card was chosen.
                    if (p.PaymentType == PaymentTypes.CreditCard && this.Store.OnlineCreditProcessor.IsHosted)
                    {
                        var onlyAVS = true;
                        TransactionResponse transactionAuthResponse;
                        // A chosen saved card is looked up by id for this owner, its stored token
                        // replaces the payment token, and onlyAVS becomes false. A SelectedCardNo
                        // that is not a GUID throws, and the catch below turns that into a general
                        // payment error.
                        if (p.SelectedCardNo != null)
                        {
                            //If it was selected, this means we have a valid token and we can charge
                            var selectedCardId = Guid.Parse(p.SelectedCardNo);
                            UserPaymentToken userpaymenttoken = Uow.Instance.RepoOf<UserPaymentToken>().GetAll()
                                .FirstOrDefault(x => x.UserId == Owner.id && x.id == selectedCardId);

                            onlyAVS = false;
                            if (userpaymenttoken != null)
                            {
                                p.PaymentToken = userpaymenttoken.MultiToken;
                            }
                        }

                        // Carts holding a gift-card product pass IsGenerateMultiToken instead of
                        // onlyAVS. After authorization they activate purchased cards or load a
                        // recharge.
                        if (this.Items.Any((s => s.Product != null && s.Product.Category.ToLower().Contains("giftcard"))))
                        {
                            //GiftCard
                            transactionAuthResponse = GenericHostedPaymentService.PaymentAuth(p.PaymentToken, p.Amount, p.Zip, this.IsGenerateMultiToken, chargeCC);

                            SaveCCLog(p, transactionAuthResponse.ToXml<TransactionResponse>(), transactionAuthResponse.RawResponse,
                                transactionAuthResponse.RawRequest, transactionAuthResponse.RawRequestDateTime,
                                transactionAuthResponse.RawResponseDateTime);
                            if (string.IsNullOrEmpty(transactionAuthResponse.Error))
                            {
                                if (this.GiftCards != null && this.GiftCards.Count() > 0)
                                {
                                    GiftTransactionResponse response = null;
                                    foreach (var giftcard in this.GiftCards)
                                    {
                                        // The activation amount is the sold price of the first
                                        // item whose modifier contains the card number, and 0 when
                                        // that price is null. If no item matches, this line
                                        // throws.
                                        var amtToActivate =
                                            this.Items.Where(s => s.Modifier.Contains(giftcard.CardNumber))
                                                .FirstOrDefault()
                                                .SoldPrice;
                                        response = new HeartlandGiftCardPaymentService()
                                            .Activate(giftcard.CardNumber, (amtToActivate.HasValue ? amtToActivate.Value : 0), this.Store.HeartLandPrivateKey);

                                        SaveCCLog(p, response.ToXml<GiftTransactionResponse>(), response.RawResponse,
                                            response.RawRequest, response.RawRequestDateTime,
                                            response.RawResponseDateTime);
                                        // The first activation failure reverses the whole payment
                                        // and stops activating further cards.
                                        if (response != null && !string.IsNullOrEmpty(response.ErrorText))
                                        {
                                            var cardreverse = this.GenericHostedPaymentService.PaymentReverse(p.Amount, transactionAuthResponse.TransactionId.ToString(), "");
                                            SaveCCLog(p, cardreverse.ToXml<TransactionResponse>(), response.RawResponse,
                                            response.RawRequest, response.RawRequestDateTime,
                                            response.RawResponseDateTime);
                                            p.Error = response.ErrorText;
                                            break;
                                        }
                                    }
                                    // All purchased cards are then marked unlocked and unsold on
                                    // failure, or locked and sold on success, and committed
                                    // together.
                                    if (response != null && !string.IsNullOrEmpty(response.ErrorText))
                                    {
                                        foreach (var giftcard in this.GiftCards)
                                        {
                                            giftcard.IsLocked = false;
                                            giftcard.IsSold = false;
                                            Uow.Instance.RepoOf<GiftCards>().Update(giftcard, false);
                                        }
                                    }
                                    else
                                    {
                                        foreach (var giftcard in this.GiftCards)
                                        {
                                            giftcard.IsLocked = true;
                                            giftcard.IsSold = true;
                                            Uow.Instance.RepoOf<GiftCards>().Update(giftcard, false);
                                        }
                                    }

                                    Uow.Instance.Commit();
                                }

                                //Recharge
                                CartItem rechargeitem = (this.Items.Where(c => c.Product?.SubCategory?.ToLower() == "recharge").FirstOrDefault());
                                // The recharge target is the last space-separated word of the
                                // item's modifier; a modifier "Reload card 1234" loads card 1234
                                // with the item's sold price. A failure reverses the payment and
                                // names the card in the error.
                                if (rechargeitem != null)
                                {
                                    GiftTransactionResponse response = GiftCardPaymentConnectService.Load(rechargeitem.Modifier.Split(' ').Last(), (decimal)rechargeitem.SoldPrice, this.Store.HeartLandPrivateKey);

                                    SaveCCLog(p, response.ToXml<GiftTransactionResponse>(), response.RawResponse,
                                        response.RawRequest, response.RawRequestDateTime,
                                        response.RawResponseDateTime);

                                    if (!string.IsNullOrEmpty(response.ErrorText))
                                    {
                                        var cardreverse = this.GenericHostedPaymentService.PaymentReverse(p.Amount, transactionAuthResponse.TransactionId.ToString(), "");
                                        p.Error = response.ErrorText + " " + rechargeitem.Modifier.Split(' ').Last();
                                    }
                                }
                            }
                            else
                            {
                                // A failed authorization releases the purchased cards by marking
                                // them unlocked and unsold.
                                if (this.GiftCards != null && this.GiftCards.Count() > 0)
                                {
                                    foreach (var giftcard in this.GiftCards)
                                    {
                                        giftcard.IsLocked = false;
                                        giftcard.IsSold = false;
                                        Uow.Instance.RepoOf<GiftCards>().Update(giftcard, false);
                                    }

                                    Uow.Instance.Commit();
                                }
                            }

                        }
                        else
                        {
                            //CreditCard
                            transactionAuthResponse = GenericHostedPaymentService.PaymentAuth(p.PaymentToken, p.Amount, p.Zip, onlyAVS, chargeCC);
                        }

                        // RecordNo is set from the transaction id even when authorization failed.
                        p.RecordNo = transactionAuthResponse.TransactionId.ToString();
                        try
                        {
                            SaveCCLog(p, transactionAuthResponse.ToXml<TransactionResponse>(), transactionAuthResponse.RawResponse,
                                transactionAuthResponse.RawRequest, transactionAuthResponse.RawRequestDateTime,
                                transactionAuthResponse.RawResponseDateTime);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("CCLog Error" + ex);
                            Trace.WriteLine(string.Format("HPS Response Store {0} - Customer id {1} - Server Date time {2} {3} - Request Token {4} Amount {5} Zip {6} {7}  - Respone {8} ", this.Store.id, this.Owner.id, DateTime.Now, Environment.NewLine, MaskToken(p.PaymentToken), p.Amount, p.Zip, Environment.NewLine, Web.Utility.SerializerHelper.ToJson<TransactionResponse>(transactionAuthResponse)));
                        }


                        // The closing lines of this block always decide p.Error. They look up the
                        // table named after PaymentMethod, keyed by error code (an empty code when
                        // missing), and use the raw error when that yields nothing. Any message
                        // picked earlier in the block is therefore overwritten.
                        if (transactionAuthResponse.Error != null)
                        {
                            if (p.PaymentType == PaymentTypes.CreditCard)
                            {
                                if (!string.IsNullOrEmpty(p.Error))
                                {
                                    if (ResourceManager.Instance["MercuryServiceErrorMessage"].ContainsKey(transactionAuthResponse.Error))
                                    {
                                        p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"][transactionAuthResponse.Error];

                                    }
                                    else
                                    {
                                        p.Error = transactionAuthResponse.Error;
                                    }
                                }

                                if (p.Error == null)
                                {
                                    p.Error = transactionAuthResponse.Error;
                                }
                            }


                            if (transactionAuthResponse != null && string.IsNullOrEmpty(transactionAuthResponse.ErrorCode))
                                transactionAuthResponse.ErrorCode = "";

                            var errorMessage = ResourceManager.Instance[PaymentMethod + "ServiceErrorMessage"][transactionAuthResponse.ErrorCode];
                            if (!string.IsNullOrEmpty(errorMessage))
                                p.Error = errorMessage;
                            else
                                p.Error = transactionAuthResponse.Error;
                        }
                        else //Continue 
                        {
                            // Card type strings other than the five listed keep the Amex default.
                            var cardType = CardTypes.Amex;
                            switch (transactionAuthResponse.CardType)
                            {
                                case "Amex": cardType = CardTypes.Amex; break;
                                case "Diner": cardType = CardTypes.Diner; break;
                                case "Disc": cardType = CardTypes.Discover; break;
                                case "MC": cardType = CardTypes.MasterCard; break;
                                case "Visa": cardType = CardTypes.Visa; break;
                            }

                            // A token is stored when the customer asked to save the card or the
                            // order is far enough ahead. The processor name decides whether
                            // TokenValue or MultiToken is kept. Existing tokens for the same
                            // owner, processor, card type, last four digits and store are updated,
                            // so the same card does not add a second row.
                            if (p.IsSaveCard || this.IsGenerateMultiToken)
                            {
                                var cardNumber = transactionAuthResponse.MaskedCardNumber.Substring(transactionAuthResponse.MaskedCardNumber.Length - 4, 4);
                                string multiToken = (this.PaymentMethod == "Clearent" ? transactionAuthResponse.TokenValue : transactionAuthResponse.MultiToken);
                                var userPaymentToken = Uow.Instance.RepoOf<UserPaymentToken>().GetAll()
                                .Where(x => x.UserId == this.Owner.id && x.PaymentProcessorId == this.Store.OnlineCreditProcessorId
                                && x.CardType.Equals(cardType.ToString()) && x.CardNumber.Equals(cardNumber) && x.StoreId == this.Store.id).ToList();// checking if paymenttoken is unique
                                if (userPaymentToken.Any())
                                {
                                    userPaymentToken.ForEach(i =>
                                    {
                                        i.MultiToken = multiToken;
                                        Uow.Instance.RepoOf<UserPaymentToken>().Update(i, false);
                                    });
                                    Uow.Instance.Commit();
                                }
                                else
                                {
                                    Uow.Instance.RepoOf<UserPaymentToken>().Add(new UserPaymentToken()
                                    {
                                        MultiToken = multiToken,
                                        UserId = this.Owner.id,
                                        CardNumber = cardNumber,
                                        CardType = cardType.ToString(),
                                        id = Guid.NewGuid(),
                                        PaymentProcessorId = this.Store.OnlineCreditProcessorId,
                                        StoreId = this.Store.id
                                    }, true);
                                }
                            }

                            this.SaveResponseInPayment(p, transactionAuthResponse, cardType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception marks this payment failed with the general message (its key
                    // when no text is loaded), so the reversal below runs. A support email then
                    // carries the customer and cart details.
                    p.Error = ResourceManager.Instance["MercuryServiceErrorMessage"]["General Error"] ?? "General Error";
                    string msg = string.Format("Process Payment Error: {0} \r\nPaymentType: {1} \r\nStoreNumber: {2} \r\nCustomer: {3} \r\n{4}", ex.Message, p.PaymentType, this.Store.StoreNumber, this.Owner.id, ex.StackTrace);
                    Trace.TraceError(msg);
                    var errorMessage = "Current User Details: " + Environment.NewLine;
                    errorMessage += "Current User Id: " + this.Owner.id.ToString() + Environment.NewLine;
                    errorMessage += "Email: " + this.Owner.Email + Environment.NewLine;
                    errorMessage += "Full Name: " + this.Owner.FullName + Environment.NewLine;
                    errorMessage += "Exception: " + ex.Message + Environment.NewLine;
                    errorMessage += "Base Exception Source: " + ex.GetBaseException().Source + Environment.NewLine;
                    if (ex.InnerException != null)
                    {
                        errorMessage += "Inner Exception " + ex.InnerException.ToString() + Environment.NewLine;
                    }
                    errorMessage += "Stack trace " + ex.StackTrace + Environment.NewLine;
                    errorMessage += "Cart Details " + Environment.NewLine + this;
                    errorMessage += "Payment Details " + Environment.NewLine;
                    foreach (var item in Payments)
                    {
                        errorMessage += "Payment Type " + item.PaymentType.ToString() + Environment.NewLine;
                    }
                    new BriveVex.Mailers.UserMailer().ExceptionEmail(AppSettings.DevSupportEmailAddress, "Exception at Checkout Process in Store:  " + this.Store.StoreNumber + " Store Id " + this.Store.id.ToString(), errorMessage).SendAsync();
                }
            }
            //Revert back the payments
            if (Payments.Any(p => p.Error != null))
            {
                // Only payments with no error and with transaction info are voided; a payment that
                // failed has nothing to undo.
                foreach (Payment p in Payments.Where(p => (p.Error == null && p.TranInfo != null)))
                {
                    VoidPayment(p);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves a credit card log entry
        /// </summary>
        /// <param name="p"></param>
        /// <param name="result"></param>
        private void SaveCCLog(Payment p, string result, string apiresponse, string apiresuest, DateTime apiRequestDateTime, DateTime apiResponseDateTime)
        {
            // Missing timestamps, given as DateTime.MinValue, are replaced by the current time.
            // The token is cut to its first 50 characters, so a 64-character token keeps 50.
            // GatewayResponse and ApiResponse both get the raw response, and any failure is only
            // written to the trace.
            try
            {
                if (apiRequestDateTime == DateTime.MinValue)
                {
                    apiRequestDateTime = DateTime.Now;

                }
                if (apiResponseDateTime == DateTime.MinValue)
                {
                    apiResponseDateTime = DateTime.Now;
                }
                var cclog = new CCLog();
                cclog.amount = p.Amount;
                cclog.CustomerId = this.Owner.id;
                cclog.logdatetime = DateTime.Now;
                cclog.responsedata = result;
                cclog.StoreId = this.Store.id;
                cclog.token = !string.IsNullOrEmpty(p.PaymentToken) ? (p.PaymentToken.Length > 50 ? p.PaymentToken.Substring(0, 50) : p.PaymentToken) : p.PaymentToken;
                cclog.zip = p.Zip;
                cclog.GatewayResponse = apiresponse;
                cclog.ApiRequest = apiresuest;
                cclog.ApiResponse = apiresponse;
                cclog.ApiRequestDateTime = apiRequestDateTime;
                cclog.ApiResponseDateTime = apiResponseDateTime;
                Uow.Instance.RepoOf<CCLog>().Add(cclog, true);

            }
            catch (Exception)
            {
                Trace.WriteLine(string.Format("Exception at saving CC Log for {0} - Customer id {1} - Server Date time {2} {3} - payment object {4} and api response {5}", this.Store.id, this.Owner.id, DateTime.Now, Environment.NewLine, p.ToString(), apiresponse));
            }
        }

        /// <summary>
        /// Save payment response 
        /// </summary>
        /// <param name="result"></param>
        /// <param name="cardType"></param>
        private void SaveResponseInPayment(Payment p, TransactionResponse result, CardTypes cardType)
        {
            // Overwrites the payment with the authorized result. Amount and PaidAmount become the
            // authorized amount, or 0 when it prints as empty, and CardNo becomes the last four
            // digits of the masked number. RecordNo is the transaction id when positive, otherwise
            // the invoice number.
            if (p != null)
            {
                p.Amount = result.AuthorizedAmount.ToString() != "" ? decimal.Parse(result.AuthorizedAmount.ToString()) : 0;
                p.CardNo = result.MaskedCardNumber.Substring(result.MaskedCardNumber.Length - 4, 4);
                p.CCV = result.ResponseCode;
                p.RecordNo = result.TransactionId > 0 ? result.TransactionId.ToString() : result.InvoiceNumber;
                p.CardType = cardType;
                p.Status = result.TransactionType;
                p.PaidAmount = result.AuthorizedAmount.ToString() != "" ? decimal.Parse(result.AuthorizedAmount.ToString()) : 0;
                
                // The first-digit field is parsed from the card type's name when the last four
                // digits parse to a number of more than one digit. "0042" gives 42, two digits, so
                // it is set; "0007" gives 7 and leaves it alone. Exceptions are rethrown.
                try     // getting the first digit and save it in a new column
                {
                    int value = 0;
                    int.TryParse(result.MaskedCardNumber.Substring(result.MaskedCardNumber.Length - 4, 4), out value);
                    if (value.ToString().Length > 1)
                        p.CardTypeFirstDigit = (int)Enum.Parse(typeof(CardTypesFirstDigit), p.CardType.ToString());
                }
                catch (Exception)
                {
                    throw;
                }
                
                // TranInfo packs the reference and authorization codes as XML for later use by
                // VoidPayment and the check media lines.
                p.TranInfo = (new BRASALIX.Utility.Payment.TranInfo() { AcqRefData = result.ReferenceNumber, AuthCode = result.AuthorizationCode }).ToXml<BRASALIX.Utility.Payment.TranInfo>();
                p.TranLog = result.ToXml<TransactionResponse>();
            }
        }

        /// <summary>
        /// Saves Gift card Response in Payment
        /// </summary>
        /// <param name="result">Result of Response</param>
        private void SaveGiftCardResponseInPayment(Payment p, GiftTransactionResponse result)
        {
            if (p != null)
            {
                // CardNo is cut to its last four characters before its first character becomes
                // CardTypeFirstDigit. For a card ending 5678 the digit stored is 5, and a
                // non-digit there throws.
                p.Amount = result.AmountCharged;
                p.CardNo = p.CardNo.Substring(p.CardNo.Length - 4, 4);
                p.CardTypeFirstDigit = Convert.ToInt32(p.CardNo.Substring(0, 1));
                p.CCV = result.ResponseCode;
                p.RecordNo = result.TransactionId.ToString();
                p.Status = result.Status.ToString();
                p.PaidAmount = result.AmountCharged;
                p.TranInfo = (new BRASALIX.Utility.Payment.TranInfo() { AcqRefData = result.TransactionId, AuthCode = result.AuthorizationCode }).ToXml<BRASALIX.Utility.Payment.TranInfo>();
                p.TranLog = result.ToXml<GiftTransactionResponse>();
            }

            // The cookie holds the last four digits and the amount joined by an underscore, for
            // example "5678_25.00" depending on number formatting.
            CookieHelper.SetCookie("GiftCardPaymentInformation", p.CardNo + "_" + p.Amount);
        }

        private long CreateOrder(string ipAddress, string userAgent)
        {
            int lineNo = 0;
            try
            {
                // Start and created times use the store's local time. The address, phone, store
                // and customer come from the owner profile, so the profile must have a default
                // store.
                Check order = new Check()
                {
                    StartTime = DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone),
                    CreatedOn = DateTimeHelper.ServerToLocalTime(DateTime.Now, Store.TimeZone),
                    AddressId = this.Owner.AddressDefault,
                    StoreId = this.Owner.StoreDefault.Value,
                    CustomerId = this.Owner.id,
                    PhoneId = this.Owner.PhoneDefault,
                    OrderTypeId = this.OrderTypeId,
                    CheckSourceId = 3,  //CheckSource.Online,
                    IPAddress = ipAddress,
                    UserAgent = userAgent,
                };

                if (this.Items != null)
                {
                    // Any item in the gift-card category, matched without regard to case, closes
                    // the check at once. CloseTime uses server time, and a positive
                    // DefaultOrderStatus setting below overrides the status.
                    if (this.Items.Where(c => c.Category != null && !c.Category.Equals("") && c.Category.ToLower() == "giftcard").FirstOrDefault() != null)
                    {
                        //Item is a GiftCard, update order status to Closed
                        order.StatusId = 3;
                        order.CloseTime = DateTime.Now;
                    }
                }

                // Curbside details are copied only for stores with curbside enabled, and Curbside
                // must then be non-null.
                if (Store.CurbSide)
                {
                    order.IsCurbSide = Curbside.IsContactless;
                    order.VehicleColor = Curbside.VehicleColor;
                    order.VehicleType = Curbside.VehicleType;
                    order.PlaceOrder = Curbside.PlaceOrder;
                }


                if (AppSettings.DefaultOrderStatus > 0)
                {
                    order.StatusId = AppSettings.DefaultOrderStatus;
                }


                // Lead minutes are recorded only for scheduled orders. An order wanted now leaves
                // AdvancedMinutes unset and NeededTime null.
                if (ServiceTime != null && IntendedServiceTime != null)
                {
                    order.AdvancedMinutes = ServiceTime.Value;
                }

                order.NeededTime = IntendedServiceTime;
                //Drive Thru
                if (this.OrderTypeId == 4 && !String.IsNullOrEmpty(this.TableNumber))
                {
                    // The table number is mapped to the store table's short name. An unknown
                    // number leaves the check's TableNumber unset.
                    var table = Store.StoreTables.Where(t => t.TableNumber == this.TableNumber).FirstOrDefault();
                    if (table != null)
                    {
                        order.TableNumber = Store.StoreTables.Where(t => t.TableNumber == this.TableNumber).FirstOrDefault().ShortName;
                    }
                }


                // lineNo marks progress through the method; the values are labels, not source
                // positions.
                lineNo = 862;

                Uow.Instance.RepoOf<Check>().Add(order, false);
                if (order.Items == null)
                {
                    order.Items = new List<CheckItem>();
                }

                foreach (CartItem item in Items)
                {
                    // With AddProdModPlu on, a specialty item's full component list is merged into
                    // Items, skipping PLUs already present, so AddOrderItem writes each of them.
                    if (this.Store.AddProdModPlu && item.SpecialtyItem != null)
                    {
                        foreach (var ci in item.TotalItems)
                        {
                            if (!item.Items.Any(p => p.Plu == ci.Plu))
                                item.Items.Add(ci);
                        }
                    }
                    // Each item is bound again to the check's store before it is written.
                    item.SetStore(order.StoreId);

                    lineNo = 871;
                    this.AddOrderItem(item, order, null);
                }
                lineNo = 877;
                foreach (Coupon coupon in this.Coupons)
                {
                    // Coupons with hints are skipped, as are coupons with no or zero discount or
                    // no positive PLU. Each remaining coupon becomes a check line with the
                    // coupon's id and its negative discount as the sold price.
                    if (coupon.Hints.Any()) continue;
                    //Write a check item for each coupon that was applied.

                    if (coupon.Discount != null && coupon.Discount.Value != 0 && coupon.SC.plu > 0)
                    {
                        CheckItem checkitem = new CheckItem()
                        {
                            id = coupon.Id,
                            CheckId = order.id,
                            ProductPLU = coupon.SC.plu,
                            Quantity = 1,
                            SoldPrice = coupon.Discount.Value,
                            TaxAmount = coupon.ItemTax,
                            CouponId = coupon.SC.id,

                            Tax1 = coupon.Tax1,
                            Tax2 = coupon.Tax2,
                            Tax3 = coupon.Tax3,
                            Tax4 = coupon.Tax4
                        };
                        order.Items.Add(checkitem);
                        lineNo = 888;
                        // Check if Coupon is limited one per user
                        if (coupon.SC.limit_one_per_customer.GetValueOrDefault())
                        {
                            // A failure to record one-per-customer use is traced and ignored, so
                            // the order still goes through.
                            try
                            {
                                var userCouponHistory = new UserCouponHistory()
                                {
                                    UserId = this.Owner.id,
                                    CouponId = coupon.SC.id,
                                    CheckItemId = checkitem.id
                                };
                                Uow.Instance.RepoOf<UserCouponHistory>().Add(userCouponHistory, false);
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.TraceError("Error for User in shopping cart" + Owner.id.ToString() + " on Store " + this.Owner.StoreDefault.ToString() + Environment.NewLine
                                    + ex.Message + Environment.NewLine + "Application Name: " + ex.Source + Environment.NewLine
                                    + "Source Method: " + Environment.NewLine + ex.StackTrace);
                            }
                        }

                        // The descriptor line hangs off the coupon line through ParentItemId.
                        if (coupon.DescriptorPlu != null)
                        {
                            //desciptor PLU must have a price of ZERO
                            lineNo = 897;
                            order.Items.Add(new CheckItem()
                            {
                                id = Guid.NewGuid(),
                                CheckId = order.id,
                                ProductPLU = coupon.DescriptorPlu.Value,
                                Quantity = 1,
                                SoldPrice = 0,
                                TaxAmount = 0,
                                ParentItemId = coupon.Id
                            });
                        }
                    }
                }
                lineNo = 902;
                // The delivery charge is written as an ordinary item after the coupon lines.
                if (DeliveryCharge != null)
                {
                    this.AddOrderItem(this.DeliveryCharge, order, null);
                }

                // PLUSubtotal leaves out tax and the service fee: 40.00 + (-5.00) + 3.00 = 38.00.
                // Amount is CartTotal, which adds tax but still not the fee.
                order.PLUSubtotal = SubTotal + Discount + Fees;
                order.Amount = CartTotal;

                foreach (Payment p in Payments)
                {
                    if (order.Medias == null)
                    {
                        order.Medias = new List<CheckMedia>();
                    }
                    if (p.PaymentType == PaymentTypes.GiftCard)
                    {
                        // Each media line records its payment's amount; card lines that carry the
                        // service fee on its own leave it out of Amount.
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            Amount = p.Amount,
                            MediaId = (int)CardTypes.GiftCard,
                            AcctLastFourDigit = p.CardNo,
                            Gratuity = p.Tip
                        });
                    }
                    // Non-hosted card lines show the first character of CardNo, a hyphen and the
                    // last four characters. Hosted lines below use the stored first digit and
                    // CardNo as it was kept.
                    if (p.PaymentType == PaymentTypes.CreditCard && !this.Store.OnlineCreditProcessor.IsHosted)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardNo.Substring(0, 1) + "-" + p.CardNo.Substring(p.CardNo.Length - 4, 4),
                            Gratuity = p.Tip
                        });
                    }
                    // Hosted card lines subtract the service fee from the authorized amount and
                    // record the fee on its own. A 42.02 authorization with a 1.22 fee gives
                    // Amount 40.80 and ServiceFee 1.22.
                    if (p.PaymentType == PaymentTypes.CreditCard && this.Store.OnlineCreditProcessor.IsHosted)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount - CalculateServiceFee,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardTypeFirstDigit.ToString() + "-" + p.CardNo,
                            Gratuity = p.Tip,
                            ServiceFee = this.CalculateServiceFee,
                            MultiToken = p.MultiToken,
                        });
                    }
                    if (p.PaymentType == PaymentTypes.HostedPayment)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardTypeFirstDigit.ToString() + "-" + p.CardNo.Substring(p.CardNo.Length - 4, 4),
                            Gratuity = p.Tip
                        });
                    }
                    if (p.PaymentType == PaymentTypes.Heartland)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardTypeFirstDigit.ToString() + "-" + p.CardNo,
                            Gratuity = p.Tip
                        });
                    }
                    if (p.PaymentType == PaymentTypes.Clearent)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount - CalculateServiceFee,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardTypeFirstDigit.ToString() + "-" + p.CardNo,
                            Gratuity = p.Tip,
                            ServiceFee = this.CalculateServiceFee,
                            MultiToken = p.MultiToken,
                        });
                    }
                    if (p.PaymentType == PaymentTypes.HeartlandGiftCard)
                    {
                        order.Medias.Add(new CheckMedia()
                        {
                            InvoiceId = p.Id,
                            TranInfo = p.TranInfo,
                            TranLog = p.TranLog,
                            RecordNo = p.RecordNo,
                            Amount = p.Amount,
                            MediaId = p.CardType.GetHashCode(),
                            AcctLastFourDigit = p.CardTypeFirstDigit.ToString() + "-" + p.CardNo,
                            Gratuity = p.Tip
                        });
                    }
                }

                lineNo = 912;
                // A queue row asks the store to pick up new online orders; it is added only after
                // every line is in place.
                Uow.Instance.RepoOf<ActionQueue>().Add(new ActionQueue() { StoreID = this.Owner.StoreDefault.Value, Action = "GetNewOnlineOrders" }, true);

                // With the reversal test setting on, this throws after the check was queued. The
                // exception reaches Checkout, which voids the payments.
                if (AppSettings.PreAuthReversalTest && Payments.Any())
                {
                    throw new Exception("Test Error");
                }
                lineNo = 916;
                // Guest checkouts, which still have GuestInfo set, skip creating user history.
                if (this.GuestInfo == null)
                {
                    if (this.Owner != null)
                    {
                        Uow.Instance.CreateUserHistory(order.id);
                    }
                }

                // The cart is emptied last, so an exception anywhere above leaves it unchanged.
                this.EmptyCart();

                lineNo = 919;
                return order.id;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Adds Users Stats
        /// </summary>
        /// <param name="order"></param>
        private void AddUserStats(Check order)
        {
            // Adds this order to the stored stats row matched by the UserStats id. The sum of the
            // lines' sold prices goes to the promo bucket when any line is negative, and to the
            // non-promo bucket otherwise. Items 10.00 and 8.00 with a -2.00 coupon sum to 16.00
            // and count as one promo order, and each average is that bucket's dollars divided by
            // its order count.
            if (this.UserStats != null)
            {
                var existingStats = Uow.Instance.RepoOf<UserStat>().Get(s => s.id == this.UserStats.id).FirstOrDefault();

                //This is the sub total of the normal and modified items on the order.
                decimal subTotal = order.Items.Sum(s => s.SoldPrice);
                //This checks for any promotion item plu's in the order and then sums their price for the order.
                decimal promoTotal = -order.Items.Where(s => s.SoldPrice < 0).Sum(s => s.SoldPrice);

                if (promoTotal > 0)
                {
                    existingStats.DollarsWithPromo = (existingStats.DollarsWithPromo == null ? subTotal : existingStats.DollarsWithPromo.Value + subTotal);

                    // The promo counter moves only when the running promo total is non-zero, and
                    // the non-promo counter only when its total is positive.
                    if (existingStats.DollarsWithPromo != null && existingStats.DollarsWithPromo != 0)
                    {
                        existingStats.OrdersWithPromo = (byte)(existingStats.OrdersWithPromo == null ? 1 : existingStats.OrdersWithPromo.Value + 1);
                    }
                }
                else
                {
                    existingStats.DollarsWithoutPromo = (existingStats.DollarsWithoutPromo == null ? subTotal : existingStats.DollarsWithoutPromo.Value + subTotal);

                    if (existingStats.DollarsWithoutPromo != null && existingStats.DollarsWithoutPromo > 0)
                    {
                        existingStats.OrdersWithoutPromo = (byte)(existingStats.OrdersWithoutPromo == null ? 1 : existingStats.OrdersWithoutPromo.Value + 1);
                    }
                }

                existingStats.AverageDollarsWithPromo = (existingStats.DollarsWithPromo != null && existingStats.OrdersWithPromo != null ? (existingStats.DollarsWithPromo / (decimal)existingStats.OrdersWithPromo) : null);
                existingStats.AverageDollarsWithoutPromo = existingStats.DollarsWithoutPromo != null && existingStats.OrdersWithoutPromo != null ?
                    (existingStats.DollarsWithoutPromo / ((decimal)existingStats.OrdersWithoutPromo)) : null;

                Uow.Instance.RepoOf<UserStat>().Update(existingStats,true);
            }
        }

        public DateTime QuotedServiceTime
        {
            get
            {
                // Falls back to the current time with no store or no schedule. With a row for the
                // order type it is now plus the service minutes, so 18:00 plus 20 gives 18:20,
                // unless an intended time is set, which takes precedence. Without a row for the
                // order type it stays at now even when an intended time exists.
                DateTime serviceTime = DateTime.Now;
                if (Store == null)
                {
                    return serviceTime; //will only evaluate first load when store is not yet selected
                }
                if (Store.StoreOrderTypeHours == null)
                {
                    return serviceTime; //will only evaluate first load when store is not yet selected
                }

                var orderTypeRow = Store.StoreOrderTypeHours.Where(o => o.OrderTypeId == OrderTypeId).FirstOrDefault();
                if (orderTypeRow != null)
                {
                    serviceTime = DateTime.Now.AddMinutes(orderTypeRow.ServiceTimeInMins);


                    if (IntendedServiceTime != null)
                    {
                        serviceTime = IntendedServiceTime.Value;
                    }
                }
                return serviceTime;
            }
        }

        private void AddOrderItem(CartItem item, Check check, Guid? parentId, CartItem mainItem = null)
        {
            // Items with PLU 0 are not written, and neither are their sub-items.
            if (item.Plu == 0)
            {
                return;
            }

            CheckItem checkItem = new CheckItem()
            {
                id = Guid.NewGuid(),
                ParentItemId = parentId,
                ProductPLU = item.Plu,
                Quantity = item.Qty,
                CouponItemId = item.CouponId,
            };


            // Only top-level lines carry a price, the item's SubTotal. Child lines get taxes and
            // the modifier but no sold price.
            if (!parentId.HasValue) // main items only
            {
                checkItem.SoldPrice = item.SubTotal;
            }
            checkItem.Tax1 = item.Tax1;
            checkItem.Tax2 = item.Tax2;
            checkItem.Tax3 = item.Tax3;
            checkItem.Tax4 = item.Tax4;
            checkItem.Modifier = item.Modifier;
            check.Items.Add(checkItem);

            // A specialty whose PLU differs from the item's own adds a one-unit child line with
            // the specialty's taxes.
            if (item.SpecialtyItem != null && item.SpecialtyItem.Plu != item.Plu && item.SpecialtyItem.Plu > 0)
            {
                var checkItemSpecialty = new CheckItem()
                {
                    id = Guid.NewGuid(),
                    ParentItemId = checkItem.id,
                    ProductPLU = item.SpecialtyItem.Plu,
                    Quantity = 1,
                };
                checkItemSpecialty.Tax1 = item.SpecialtyItem.Tax1;
                checkItemSpecialty.Tax2 = item.SpecialtyItem.Tax2;
                checkItemSpecialty.Tax3 = item.SpecialtyItem.Tax3;
                checkItemSpecialty.Tax4 = item.SpecialtyItem.Tax4;

                check.Items.Add(checkItemSpecialty);
            }

            // Sub-items whose PLU is a default of this item or of its parent item are skipped, so
            // only non-default PLUs reach the check. Sub-items whose product is in the Regular
            // category are skipped as well, and sub-items with no product are traced.
            foreach (CartItem combo in item.Items)
            {
                if (item.DefaultPLUs != null && item.DefaultPLUs.Contains(combo.Plu))
                {
                    continue;
                }

                if (mainItem != null && mainItem.DefaultPLUs != null && mainItem.DefaultPLUs.Contains(combo.Plu))
                {
                    continue;
                }

                if (combo.Product != null)
                {
                    //Don't Add Main Items as Modifier
                    if (!combo.Product.Categories.Contains("Regular"))
                    {
                        combo.Qty = combo.Qty;

                        // The recursion passes this line's id as the parent and the current item
                        // as mainItem, so each grandchild is checked against both its own parent's
                        // and its grandparent's defaults.
                        AddOrderItem(combo, check, checkItem.id, item);
                    }
                }
                else
                {
                    Trace.TraceError("Product for PLU {0} is not active. Store {1}", combo.Plu, Store.id);
                }
            }

            // Movie rentals and extensions with a positive catalog id add a movie record linked to
            // the check line, and extensions are priced and taxed at 0. CatalogId must parse as an
            // int.
            if (item.Category == ProductCategory.MOVIERENTAL.ToString() || item.Category == ProductCategory.MOVIERENTALEXTENSION.ToString())
            {
                if (item.CatalogId != null && int.Parse(item.CatalogId) > 0)
                {

                    if (check.Movies == null)
                    {
                        check.Movies = new List<MovieCheckItem>();
                    }
                    MovieCheckItem movi = new MovieCheckItem()
                    {
                        CatalogId = item.CatalogId,
                        RentalPeriod = item.RentalPeriod,
                        ModifiedUser = this.Owner.id,
                        CheckItemId = checkItem.id,
                        Price = checkItem.SoldPrice,
                        Tax = item.ItemTax,
                    };

                    //Set the checkout time.
                    if (check.NeededTime != null)
                    {
                        // The checkout time is the needed time minus the lead minutes; needed
                        // 19:00 with 30 minutes gives 18:30.
                        movi.CheckoutTime = check.NeededTime.Value.AddMinutes(-check.AdvancedMinutes.Value);
                    }

                    if (item.Category == ProductCategory.MOVIERENTALEXTENSION.ToString())
                    {
                        movi.Price = 0;
                        movi.Tax = 0;
                    }

                    check.Movies.Add(movi);
                }
            }
        }


        /// <summary>
        /// Strips parentheses, spaces and hyphens and puts +1 in front, so "(012) 345-6789" becomes
        /// "+10123456789".
        /// </summary>
        private string FormatePhoneNumberForDoorDash(string number)
        {
            return "+1" + number.Replace("(", "").Replace(")", "").Replace(" ", "").Replace("-", "");
        }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize methods by naming convention, so empty Coupons and
        /// Items are left out of the saved XML. They come back null, and GetCart replaces them with
        /// empty lists.
        /// </summary>
        public bool ShouldSerializeCoupons()
        {
            return Coupons.Any();
        }

        public bool ShouldSerializeItems()
        {
            return Items.Any();
        }

        #endregion Orders

        /// <summary>
        /// Filled once with the first coupon of each promo code and then kept. Coupons added later
        /// do not show until this instance is discarded, and an empty list is rebuilt on each read
        /// while coupons exist.
        /// </summary>
        [XmlIgnore]
        private IList<Coupon> _promoList = new List<Coupon>();

        /// <summary>
        /// Gets the coupons with distinct promo codes.
        /// </summary>
        public IList<Coupon> PromoList
        {
            get
            {

                if (!_promoList.Any() && Coupons.Any())
                {
                    foreach (var item in this.Coupons)
                    {
                        if (!_promoList.Any(p => p.PromoCode == item.PromoCode))
                        {
                            _promoList.Add(item);
                        }
                    }
                }

                return _promoList;
            }
        }


        public string ZoneTaxRates
        {
            // Delivery orders with an address use the tax rate of the store territory whose zone
            // matches the address sector, when that rate is set. Other cases fall back to the
            // order-type row's rate, or to an empty string with no store or no row. The result
            // goes to SetStore for items, the delivery charge and the service fee.
            get
            {
                if (Store != null)
                {
                    if (this.OrderTypeId == (int)OrderTypes.Delivery && this.ToAddress != null)
                    {
                        var territory = Uow.Instance.RepoOf<StoreTerritory>().GetAll().Where(s => s.StoreId == Store.id && s.Zone == ToAddress.Sector).FirstOrDefault();
                        if (territory != null)
                        {
                            if (territory.TaxRate != null)
                            {
                                return territory.TaxRate;
                            }
                        }
                    }

                    var ott = Uow.Instance.RepoOf<StoreOrderTypeHour>().GetAll().Where(s => s.OrderTypeId == OrderTypeId && s.StoreId == Store.id).FirstOrDefault();
                    if (ott != null)
                        return ott.TaxRate;
                }

                return "";
            }
        }


        #region Payment 

        /// <summary>
        /// Never saved with the cart XML, so payments exist only on the instance that collected
        /// them. GetCart gives every loaded cart an empty list.
        /// </summary>
        [XmlIgnore]
        public List<Payment> Payments { get; set; }

        /// <summary>
        /// Whether a credit card service fee applies
        /// </summary>
        [XmlIgnore]
        public bool ApplyServiceFee
        {
            get
            {
                if (this.Store != null)
                {
                    // The fee applies only to stores with a positive CCServiceFee whose payment
                    // method is "Clearent", and only once set for the payment.
                    if (this.Store.CCServiceFee > 0 && this.Store.PaymentMethod == "Clearent")
                    {
                        return this.applyservicefee;
                    }
                }

                return false;
            }
            // The setter stores the flag even for stores where the getter ignores it, so the flag
            // takes effect only once the store qualifies.
            set
            {
                this.applyservicefee = value;
            }
        }

        /// <summary>
        /// Gets OrderType
        /// </summary>
        public OrderType OrderType
        {
            get
            {
                // Queried on every read. A missing row is traced and null is returned, and
                // SingleOrDefault throws if two rows share the id.
                OrderType orderType = Uow.Instance.RepoOf<OrderType>().GetAll().Where(o => o.Id == OrderTypeId).SingleOrDefault();
                if (orderType == null)
                {
                    Trace.TraceError("No Order Type found for " + OrderTypeId.ToString());
                }

                return orderType;
            }
        }
        #endregion
    }
}
