/*
 * Presents one order record (a Check) for display by deriving times, money figures and nested item
 * lists from it. Every property reads the wrapped Order again on each get, and nothing is cached.
 * The item and coupon lists reload products through the Uow.Instance repositories on every access.
 * The time text goes from QuotedServiceTimeWords to QuotedServiceTime, then to ServiceTime, which
 * reads Store and a per-store order-type row. Total adds in Gratuity and ServiceFee, all read from
 * the first payment media. When building a list fails, the failure is emailed to the
 * DevSupportEmailAddress setting and written to the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public class OrderViewModel
    {
        public OrderCategory OrderCategory { get; set; }
        /// <summary>
        /// Set only by the constructor. Most members dereference it without a null check, so a null
        /// order makes them throw.
        /// </summary>
        public Check Order { get; private set; }
        /// <summary>
        /// CreatedOn must have a value, because Nullable.Value throws InvalidOperationException
        /// when it is empty. Every time-based property here starts from this value.
        /// </summary>
        public DateTime OrderTime { get { return Order.CreatedOn.Value; } }
        /// <summary>
        /// Returns the later of two times: creation time plus ServiceTime minutes, or the
        /// customer's NeededTime. For example, created 12:00 with a 30-minute service time gives
        /// 12:30. A NeededTime of 13:00 makes it return 13:00, but a NeededTime of 12:15 leaves it
        /// at 12:30.
        /// </summary>
        public DateTime QuotedServiceTime
        {
            get
            {
                if (Order != null)
                {
                    if (Order.NeededTime != null)
                    {

                        var quoteServiceTime = OrderTime.Add(TimeSpan.FromMinutes(ServiceTime));
                        // A needed time equal to the computed quote falls through to the computed
                        // value, which is the same instant.
                        if (quoteServiceTime < Order.NeededTime)
                        {
                            return Order.NeededTime.Value;
                        }
                    }
                }
                return OrderTime.AddMinutes(ServiceTime);
            }
        }

        /// <summary>
        /// Builds a window around QuotedServiceTime using the lower and upper minute offsets from
        /// AppSettings. With offsets of 10 and 15, a quote of 12:30 gives a window of 12:20 to
        /// 12:45. The date is taken from the quote.
        /// </summary>
        public string QuotedServiceTimeWords
        {
            get
            {
                var quotedTime = QuotedServiceTime;
                int quoteFrom = AppSettings.OrderLowerMinutes;
                int quoteTo = AppSettings.OrderUpperMinutes;
                // ToShortTimeString and ToShortDateString format with the current culture, so the
                // text changes with the thread culture.
                var from = quotedTime.AddMinutes(-quoteFrom).ToShortTimeString();
                var to = quotedTime.AddMinutes(quoteTo).ToShortTimeString();
                // QuotedServiceTime is evaluated a second time here, which reruns the ServiceTime
                // lookup.
                return "(Your order window is " + from + " to " + to + " - " + QuotedServiceTime.ToShortDateString() + ")";
            }
        }
        /// <summary>
        /// No validation is done here; the order object is kept by reference, so later changes to
        /// it show in every property.
        /// </summary>
        public OrderViewModel(Check order)
        {
            Order = order;
        }
        /// <summary>
        /// Null when the order has no loaded Store, and ServiceTime relies on that case to fall
        /// back to the default time.
        /// </summary>
        public Store Store { get { return Order.Store; } }
        public Address ToAddress { get { return Order.Address; } }
        public Phone PhoneNumber { get { return Order.Phone; } }
        /// <summary>
        /// Unlike most members, this one tolerates a missing order or customer and returns an empty
        /// string. Otherwise the customer's email is passed through
        /// CommonValidator.RemoveGuidFromEmail.
        /// </summary>
        public string Email { get { return Order != null && Order.Customer != null ? Web.Utility.CommonValidator.RemoveGuidFromEmail(Order.Customer.Email) : string.Empty; } }
        /// <summary>
        /// Once any payment media exists, Order.Amount is ignored and the total is rebuilt from the
        /// first media only. For example, Amount 20 with a first media of 18, gratuity 3 and fee 1
        /// gives 22. With no media, Amount is used, or 0 when it is null.
        /// </summary>
        public Decimal Total
        {
            get
            {
                decimal total = Order.Amount.HasValue ? Order.Amount.Value : Decimal.Zero;
                if (Order.Medias != null && Order.Medias.Count() > 0)
                {
                    var media = Order.Medias.FirstOrDefault();
                    total = media.Amount + Gratuity + ServiceFee;
                }
                return total;
            }
        }

        /// <summary>
        /// Only the first media's gratuity counts, and it is 0 when Medias is null or empty.
        /// </summary>
        public Decimal Gratuity
        {
            get
            {
                decimal gratuity = 0;
                if (Order.Medias != null && Order.Medias.Count() > 0)
                {
                    var media = Order.Medias.FirstOrDefault();
                    gratuity = media.Gratuity;
                }
                return gratuity;
            }
        }

        /// <summary>
        /// Taken from the first media only. A null ServiceFee on that media counts as 0.
        /// </summary>
        public Decimal ServiceFee
        {
            get
            {

                decimal serviceFee = 0;
                if (Order.Medias != null && Order.Medias.Count() > 0)
                {
                    var media = Order.Medias.FirstOrDefault();
                    serviceFee = media.ServiceFee.HasValue ? media.ServiceFee.Value : 0;
                }
                return serviceFee;
            }
        }

        /// <summary>
        /// Subtracts the sold price of the first item with PLU 814 from PLUSubtotal. For example, a
        /// subtotal of 25 with that item sold at 3 gives 22. PLUSubtotal must have a value here,
        /// since .Value throws when it is null.
        /// </summary>
        public Decimal PLUSubTotalWithoutDelivery
        {
            get
            {
                decimal total = 0;
                // Any() first guarantees that FirstOrDefault below finds a match, so SoldPrice is
                // never read from null.
                if (Order.Items.Where(s => s.ProductPLU == 814).Any())
                {
                    total = Order.Items.Where(s => s.ProductPLU == 814).FirstOrDefault().SoldPrice;
                }
                return Order.PLUSubtotal.Value - total;
            }
        }
        /// <summary>
        /// Order amount minus PLU subtotal, each counting as 0 when null. For example, 27.00 minus
        /// 25.00 gives 2.00. If only Amount is null the result is negative.
        /// </summary>
        public Decimal Tax { get { return (Order.Amount.HasValue ? Order.Amount.Value : decimal.Zero)-(Order.PLUSubtotal.HasValue ? Order.PLUSubtotal.Value : decimal.Zero); } }
        public OrderType OrderType { get { return Order.OrderType; } }
        /// <summary>
        /// Maps the stored table short name to the store table's TableNumber. If no table with that
        /// short name exists, or the value is null or empty, the raw Order.TableNumber is returned
        /// unchanged.
        /// </summary>
        public string TableNumber
        {
            get
            {
                if (!string.IsNullOrEmpty(Order.TableNumber))
                {
                    var table = Order.Store.StoreTables.Where(t => t.ShortName == Order.TableNumber).FirstOrDefault();
                    if(table!=null)
                    {
                        return Order.Store.StoreTables.Where(t => t.ShortName == Order.TableNumber).FirstOrDefault().TableNumber;
                    }
                }
                return Order.TableNumber;
            }
        }

        /// <summary>
        /// Builds a tree exactly three levels deep. The top level holds items without ParentItemId,
        /// the second holds items whose ParentItemId is a top item's id, and the third holds their
        /// children. Items nested deeper are left out, and each level is sorted by PLU. Every item
        /// costs one product lookup per access.
        /// </summary>
        public virtual List<CartItem> Items
        {
            get
            {
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                List<CartItem> items = new List<CartItem>();
                // Holds the PLU of the top-level item being processed, so the error report names
                // it. A failure in a child lookup reports the parent's PLU instead.
                int currentPlu = 0;
                try
                {
                    foreach (var item in Order.Items.Where(o => !o.ParentItemId.HasValue).OrderBy(o=>o.ProductPLU))
                    {
                        currentPlu = item.ProductPLU;
                        // SingleOrDefault throws when the store returns more than one product for
                        // a PLU, and any such failure sends control to the catch below.
                        var product = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, item.ProductPLU).SingleOrDefault();
                        CartItem parentItem = new CartItem
                        {
                            Plu = item.ProductPLU,
                            Qty = item.Quantity,
                            SoldPrice = item.SoldPrice,
                            Product = product,
                            Modifier = item.Modifier
                        };
                        items.Add(parentItem);
                        // Children are found by scanning the full Order.Items for each parent, so
                        // the work grows with parents times items.
                        foreach (var childItem in Order.Items.Where(o => o.ParentItemId == item.id).OrderBy(o=>o.ProductPLU))
                        {
                            var childProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, childItem.ProductPLU).SingleOrDefault();
                            CartItem childCartItem = new CartItem
                            {
                                Plu = childItem.ProductPLU,
                                Qty = childItem.Quantity,
                                SoldPrice = childItem.SoldPrice,
                                Product = childProduct
                            };
                            parentItem.Items.Add(childCartItem);

                            foreach (var thirdItem in Order.Items.Where(o => o.ParentItemId == childItem.id).OrderBy(o => o.ProductPLU))
                            {
                                var thirdProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, thirdItem.ProductPLU).SingleOrDefault();
                                CartItem thirdCartItem = new CartItem
                                {
                                    Plu = thirdItem.ProductPLU,
                                    Qty = thirdItem.Quantity,
                                    SoldPrice = thirdItem.SoldPrice,
                                    Product = thirdProduct,
                                };
                                childCartItem.Items.Add(thirdCartItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Starts over from an empty list, throwing away the partial tree, and rebuilds
                    // with FirstOrDefault so a duplicated PLU resolves to its first product. An
                    // exception thrown during this rebuild is not caught and leaves the getter.
                    items = new List<CartItem>();
                    foreach (var item in Order.Items.Where(o => !o.ParentItemId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        var product = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, item.ProductPLU).FirstOrDefault();
                        CartItem parentItem = new CartItem
                        {
                            Plu = item.ProductPLU,
                            Qty = item.Quantity,
                            SoldPrice = item.SoldPrice,
                            Product = product,
                            Modifier = item.Modifier
                        };
                        items.Add(parentItem);
                        foreach (var childItem in Order.Items.Where(o => o.ParentItemId == item.id).OrderBy(o => o.ProductPLU))
                        {
                            var childProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, childItem.ProductPLU).FirstOrDefault();
                            CartItem childCartItem = new CartItem
                            {
                                Plu = childItem.ProductPLU,
                                Qty = childItem.Quantity,
                                SoldPrice = childItem.SoldPrice,
                                Product = childProduct
                            };
                            parentItem.Items.Add(childCartItem);
                            foreach (var thirdItem in Order.Items.Where(o => o.ParentItemId == childItem.id).OrderBy(o => o.ProductPLU))
                            {
                                var thirdProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, thirdItem.ProductPLU).FirstOrDefault();
                                CartItem thirdCartItem = new CartItem
                                {
                                    Plu = thirdItem.ProductPLU,
                                    Qty = thirdItem.Quantity,
                                    SoldPrice = thirdItem.SoldPrice,
                                    Product = thirdProduct,
                                };
                                childCartItem.Items.Add(thirdCartItem);
                            }
                        }
                    }
                    // Order.Customer must be non-null here, or building the report throws out of
                    // the catch block.
                    string error = "Error for User " + Order.Customer.id.ToString() + " on Store " + Order.StoreId.ToString() + " on Order Id " + Order.id.ToString() + " PLU: " + currentPlu.ToString() +
                                    Environment.NewLine + ex.Message + Environment.NewLine +
                                    "Application Name: " + ex.Source + Environment.NewLine +
                                    "Source Method: " + Environment.NewLine +
                                    ex.StackTrace;
                    // When the outer message points to an inner exception, that inner message is
                    // appended. This expects InnerException to be set in that case.
                    if (ex.Message.Contains("See the inner exception for details"))
                    {
                        error = error + Environment.NewLine + "Inner Exception " + ex.InnerException.Message;
                    }

                    var email = new Mailers.UserMailer().ExceptionEmail(System.Configuration.ConfigurationManager.AppSettings["DevSupportEmailAddress"], "Exception at Checkout Process in Store:  " + Order.StoreId.ToString(), error);
                    // The mail is sent asynchronously and not awaited, so the getter returns
                    // without waiting for delivery.
                    email.SendAsync();
                    System.Diagnostics.Trace.TraceError(error);

                }
                return items;
            }
        }

        /// <summary>
        /// Makes one Coupon per top-level item that has a CouponId; its id, PLU and sold price
        /// become the coupon's Id, DescriptorPlu and Discount. The coupon's Items are the order
        /// items whose CouponItemId equals that item's id. Unlike Items, a failure here does not
        /// rebuild the list; it returns the coupons completed before the error.
        /// </summary>
        public List<Coupon> Coupons
        {
            get
            {
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                List<Coupon> coupons = new List<Coupon>();
                Coupon coupon = new Coupon();
                List<CartItem> couponItems = null;
                int currentPlu = 0;
                try
                {

                    foreach (var item in Order.Items.Where(o => !o.ParentItemId.HasValue && o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        // A new list for every coupon, so items never carry over between coupons.
                        couponItems = new List<CartItem>();
                        var product = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, item.ProductPLU).SingleOrDefault();
                        CartItem parentItem = new CartItem
                        {
                            Plu = item.ProductPLU,
                            Qty = item.Quantity,
                            SoldPrice = item.SoldPrice,
                            Product = product,
                            Modifier = item.Modifier,
                            CouponId = item.id
                        };
                        coupon = new Coupon()
                        {
                            Id = item.id,
                            PromoCode = parentItem.Name,
                            DescriptorPlu = item.ProductPLU,
                            Discount = item.SoldPrice
                        };


                        foreach (var childItem in Order.Items.Where(o => o.CouponItemId == item.id).OrderBy(o => o.ProductPLU))
                        {
                            // currentPlu is set only for coupon lines, so an error in a coupon's own
                            // product lookup reports the PLU of an earlier coupon line, or 0.
                            currentPlu = childItem.ProductPLU;
                            var childProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, childItem.ProductPLU).SingleOrDefault();
                            CartItem childCartItem = new CartItem
                            {
                                Plu = childItem.ProductPLU,
                                Qty = childItem.Quantity,
                                SoldPrice = childItem.SoldPrice,
                                Product = childProduct,
                                Modifier = childItem.Modifier,
                                CouponId = item.id
                            };

                            couponItems.Add(childCartItem);
                            // Items is assigned only inside the loop, so a coupon with no linked
                            // items keeps whatever Items the Coupon constructor gives it.
                            coupon.Items = couponItems;
                        }
                        // Added only after all of its items are built, so a coupon whose item
                        // lookup throws is left out of the result.
                        coupons.Add(coupon);
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the other reports, this one does not include the order id.
                    string error = "Error for User " + Order.Customer.id.ToString() + " on Store " + Order.StoreId.ToString() + " PLU: " + currentPlu.ToString() +
                                    Environment.NewLine + ex.Message + Environment.NewLine +
                                    "Application Name: " + ex.Source + Environment.NewLine +
                                    "Source Method: " + Environment.NewLine +
                                    ex.StackTrace;
                    var email = new Mailers.UserMailer().ExceptionEmail(System.Configuration.ConfigurationManager.AppSettings["DevSupportEmailAddress"], "Exception at Checkout Process in Store:  " + Order.StoreId.ToString(), error);
                    email.SendAsync();
                    System.Diagnostics.Trace.TraceError(error);

                }
                return coupons;
            }
        }

        /// <summary>
        /// Follows the same three-level build as Items, but skips top-level lines that carry either
        /// coupon id, because those are shown through Coupons. In the first pass only top-level
        /// lookups use SingleOrDefault, so a duplicated PLU can throw only at that level.
        /// </summary>
        public List<CartItem> OrderItems
        {
            get
            {
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                List<CartItem> items = new List<CartItem>();
                int currentPlu = 0;
                try
                {
                    // A line counts as a plain item only if ParentItemId, CouponItemId and
                    // CouponId are all null.
                    foreach (var item in Order.Items.Where(o => !o.ParentItemId.HasValue && !o.CouponItemId.HasValue && !o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        currentPlu = item.ProductPLU;
                        var product = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, item.ProductPLU).SingleOrDefault();
                        CartItem parentItem = new CartItem
                        {
                            Plu = item.ProductPLU,
                            Qty = item.Quantity,
                            SoldPrice = item.SoldPrice,
                            Product = product,
                            Modifier = item.Modifier
                        };
                        items.Add(parentItem);
                        foreach (var childItem in Order.Items.Where(o => o.ParentItemId == item.id).OrderBy(o => o.ProductPLU))
                        {
                            var childProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, childItem.ProductPLU).FirstOrDefault();
                            CartItem childCartItem = new CartItem
                            {
                                Plu = childItem.ProductPLU,
                                Qty = childItem.Quantity,
                                SoldPrice = childItem.SoldPrice,
                                Product = childProduct
                            };
                            parentItem.Items.Add(childCartItem);

                            foreach (var thirdItem in Order.Items.Where(o => o.ParentItemId == childItem.id).OrderBy(o => o.ProductPLU))
                            {
                                var thirdProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, thirdItem.ProductPLU).FirstOrDefault();
                                CartItem thirdCartItem = new CartItem
                                {
                                    Plu = thirdItem.ProductPLU,
                                    Qty = thirdItem.Quantity,
                                    SoldPrice = thirdItem.SoldPrice,
                                    Product = thirdProduct,
                                };
                                childCartItem.Items.Add(thirdCartItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    items = new List<CartItem>();
                    foreach (var item in Order.Items.Where(o => !o.ParentItemId.HasValue && !o.CouponItemId.HasValue && !o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        var product = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, item.ProductPLU).FirstOrDefault();
                        CartItem parentItem = new CartItem
                        {
                            Plu = item.ProductPLU,
                            Qty = item.Quantity,
                            SoldPrice = item.SoldPrice,
                            Product = product,
                            Modifier = item.Modifier
                        };
                        items.Add(parentItem);
                        foreach (var childItem in Order.Items.Where(o => o.ParentItemId == item.id).OrderBy(o => o.ProductPLU))
                        {
                            var childProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, childItem.ProductPLU).FirstOrDefault();
                            CartItem childCartItem = new CartItem
                            {
                                Plu = childItem.ProductPLU,
                                Qty = childItem.Quantity,
                                SoldPrice = childItem.SoldPrice,
                                Product = childProduct
                            };
                            parentItem.Items.Add(childCartItem);
                            foreach (var thirdItem in Order.Items.Where(o =>
                                o.ParentItemId == childItem.id).OrderBy(o => o.ProductPLU))
                            {
                                var thirdProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, thirdItem.ProductPLU).FirstOrDefault();
                                CartItem thirdCartItem = new CartItem
                                {
                                    Plu = thirdItem.ProductPLU,
                                    Qty = thirdItem.Quantity,
                                    SoldPrice = thirdItem.SoldPrice,
                                    Product = thirdProduct,
                                };
                                childCartItem.Items.Add(thirdCartItem);
                            }
                        }
                    }
                    // Adds the order id and the full ex.ToString() text, which includes any inner
                    // exceptions, on top of what the Items report carries.
                    string error = "Error for User " + Order.Customer.id.ToString() + " on Store " + Order.StoreId.ToString() + " OrderId: " + Order.id.ToString() + " PLU: " + currentPlu.ToString() +
                                    Environment.NewLine + ex.Message + Environment.NewLine +
                                    "Application Name: " + ex.Source + Environment.NewLine +
                                    "Source Method: " + Environment.NewLine +
                                    ex.StackTrace + Environment.NewLine +
                                    "Complete Exception " + Environment.NewLine + ex.ToString();
                    var email = new Mailers.UserMailer().ExceptionEmail(System.Configuration.ConfigurationManager.AppSettings["DevSupportEmailAddress"], "Exception at Checkout Process in Store:  " + Order.StoreId.ToString(), error);
                    email.SendAsync();
                    System.Diagnostics.Trace.TraceError(error);
                }
                // Runs after both the normal and the fallback build, so PLUs 3969 and 814 never
                // appear at the top level. Children and third-level items with those PLUs stay in
                // the tree.
                items = items.Where(s => !s.Plu.Equals(3969)).ToList();
                items = items.Where(s => !s.Plu.Equals(814)).ToList();
                return items;
            }
        }

        /// <summary>
        /// Order amount minus the sum of all media amounts; a null amount counts as 0, giving a
        /// negative balance. For example, amount 30 with media of 20 and 5 gives 5. This sums every
        /// media, whereas Total reads only the first.
        /// </summary>
        public decimal Balance
        {
            get
            {
                decimal mediasTotal = 0;
                if (Order.Medias != null)
                {
                    foreach (var checkMedia in Order.Medias)
                    {
                        mediasTotal += checkMedia.Amount;
                    }
                }
                if (!Order.Amount.HasValue)
                {
                    return decimal.Zero - mediasTotal;
                }
                return Order.Amount.Value - mediasTotal;
            }
        }

        /// <summary>
        /// Gets the service time in minutes in the store for the order type.
        /// </summary>
        public Int32 ServiceTime
        {
            // Uses the store's StoreOrderTypeHour row for this order type when one exists, and
            // otherwise the default for the order type id.
            get
            {
                if (Store == null)
                {
                    return OrderType.DefaultServiceTime(Order.OrderTypeId);
                }
                // SingleOrDefault throws if the same store and order type have more than one row.
                // This getter runs every time QuotedServiceTime is read.
                var serviceTime = Uow.Instance.RepoOf<StoreOrderTypeHour>()
                    .GetAll()
                    .SingleOrDefault(o => o.OrderTypeId == Order.OrderTypeId && o.StoreId == Store.id);
                if (serviceTime != null)
                    return serviceTime.ServiceTimeInMins;
                return OrderType.DefaultServiceTime(Order.OrderTypeId);
            }
        }

        /// <summary>
        /// Kept apart from Order.Medias; Total, Gratuity, ServiceFee and Balance read Order.Medias,
        /// so setting this list does not change them.
        /// </summary>
        public List<BRASALIX.Models.CheckMedia> Medias { get; set; }
    }
}
