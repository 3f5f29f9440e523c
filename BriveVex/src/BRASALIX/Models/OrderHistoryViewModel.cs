/*
 * Presents a stored order for display. It wraps one OrderHistory and rebuilds the nested cart
 * lines, coupons and service time from the order's flat item list, using product and store lookups
 * through Uow.Instance repositories. Items and OrderItems turn rows linked by ParentItemId into a
 * tree at most three levels deep, while Coupons groups rows by CouponId and CouponItemId. When a
 * lookup throws, Items and OrderItems rebuild the list with FirstOrDefault and trace the error,
 * and Coupons traces it and returns what it has so far. Nothing is cached, so each property read
 * repeats its queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BriveVex;
using BriveVex.Models;

namespace BRASALIX.Models
{
    /// <summary>
    /// Order is set only by the constructor, and every derived property dereferences it; Email and
    /// the error logs also dereference Order.Customer.
    /// </summary>
    public class OrderHistoryViewModel
    {
        public Store Store { get { return Order.Store; } }
        public Address ToAddress { get { return Order.Address; } }
        public Phone PhoneNumber { get { return Order.Phone; } }
        public string Email { get { return Web.Utility.CommonValidator.RemoveGuidFromEmail(Order.Customer.Email); } }
        public OrderType OrderType { get { return Order.OrderType; } }

        public OrderHistory Order { get; private set; }
        /// <summary>
        /// An optional filter used only by Items, where null means no filter. Products are matched
        /// on plu, and the query runs through Any once for each candidate product.
        /// </summary>
        public IQueryable<Product> ActiveProducts { get; private set; }
        public OrderHistoryViewModel(OrderHistory order, IQueryable<Product> activeProducts = null)
        {
            Order = order;
            ActiveProducts = activeProducts;
        }

        /// <summary>
        /// Missing totals count as zero. With Amount 10.80 and PLUSubtotal 10.00, Tax is 0.80; with
        /// Amount null and PLUSubtotal 10.00, it is -10.00.
        /// </summary>
        public decimal Tax { get { return (Order.Amount ?? 0) - (Order.PLUSubtotal ?? 0); } }
        public virtual List<CartItem> Items
        {
            // The tree is built top-level rows first, then their children, then grandchildren,
            // with each level sorted by ProductPLU. Each product is looked up by store and PLU
            // with SingleOrDefault, which throws when a PLU matches more than one product. The
            // catch then rebuilds the whole list from scratch with FirstOrDefault, which takes the
            // first match instead.
            get
            {
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                var items = new List<CartItem>();
                // Holds the last top-level PLU reached so the error log can name it; child PLUs
                // never update it.
                var plu = 0;
                try
                {
                    // A top-level row with no product at this store is skipped, and its children
                    // are never visited.
                    foreach (var c in Order.Items.Where(o => !o.ParentItemId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        plu = c.ProductPLU;
                        var prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, c.ProductPLU).SingleOrDefault();

                        if (prod != null)
                        {
                            // Without ActiveProducts (the constructor default of null) every item
                            // is kept. Items whose product is no longer active are dropped
                            // together with all their children.
                            if (ActiveProducts == null || ActiveProducts.Any(p => p.plu == prod.plu))
                            {
                                var i = new CartItem { Plu = c.ProductPLU, Qty = c.Quantity, SoldPrice = c.SoldPrice, Product = prod };
                                items.Add(i);

                                // Children are matched by ParentItemId equal to this row's id, so
                                // deeper rows are reached only through their own parent.
                                foreach (var co in Order.Items.Where(o => o.ParentItemId == c.id).OrderBy(o => o.ProductPLU))
                                {
                                    prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, co.ProductPLU).SingleOrDefault();
                                    // A child PLU with no product at this store is dropped, as at
                                    // the top level.
                                    if (prod != null && (ActiveProducts == null || ActiveProducts.Any(p => p.plu == prod.plu)))
                                    {
                                        var ic = new CartItem { Plu = co.ProductPLU, Qty = co.Quantity, SoldPrice = co.SoldPrice, Product = prod };
                                        i.Items.Add(ic);
                                        // Grandchildren are added with no product or active check,
                                        // so their Product may be null.
                                        foreach (var cgc in Order.Items.Where(o => o.ParentItemId == co.id).OrderBy(o => o.ProductPLU))
                                        {
                                            prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, cgc.ProductPLU).SingleOrDefault();
                                            var icc = new CartItem
                                            {
                                                Plu = cgc.ProductPLU,
                                                Qty = cgc.Quantity,
                                                SoldPrice = cgc.SoldPrice,
                                                Product = prod
                                            };
                                            ic.Items.Add(icc);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Discards any partial tree left by the try block before the rebuild. An
                    // exception thrown during the rebuild is not caught and leaves the getter.
                    items = new List<CartItem>();
                    foreach (var c in Order.Items.Where(o => !o.ParentItemId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        var prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, c.ProductPLU).FirstOrDefault();

                        if (prod != null)
                        {
                            if (ActiveProducts == null || ActiveProducts.Any(p => p.plu == prod.plu))
                            {
                                var i = new CartItem { Plu = c.ProductPLU, Qty = c.Quantity, SoldPrice = c.SoldPrice, Product = prod };
                                items.Add(i);

                                foreach (var co in Order.Items.Where(o => o.ParentItemId == c.id).OrderBy(o => o.ProductPLU))
                                {
                                    prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, co.ProductPLU).FirstOrDefault();
                                    if (prod != null && (ActiveProducts == null || ActiveProducts.Any(p => p.plu == prod.plu)))
                                    {
                                        var ic = new CartItem { Plu = co.ProductPLU, Qty = co.Quantity, SoldPrice = co.SoldPrice, Product = prod };
                                        i.Items.Add(ic);
                                        foreach (var cgc in Order.Items.Where(o => o.ParentItemId == co.id).OrderBy(o => o.ProductPLU))
                                        {
                                            prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, cgc.ProductPLU).FirstOrDefault();
                                            var icc = new CartItem
                                            {
                                                Plu = cgc.ProductPLU,
                                                Qty = cgc.Quantity,
                                                SoldPrice = cgc.SoldPrice,
                                                Product = prod
                                            };
                                            ic.Items.Add(icc);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The error is logged after the rebuild, so the returned list is the
                    // FirstOrDefault version. plu holds the top-level PLU that was being processed
                    // when the first attempt failed.
                    string error = $@"Error for User { Order.Customer.id } on Store { Order.StoreId } PLU: { plu }{ Environment.NewLine }{ ex.Message }{ Environment.NewLine }Application Name: { ex.Source }{ Environment.NewLine }Source Method: { Environment.NewLine }{ ex.StackTrace }";
                    Trace.TraceError(error);
                }
                return items;
            }
        }
        public List<Coupon> Coupons
        {
            get
            {
                // Each top-level row with a CouponId becomes one Coupon, whose Id, DescriptorPlu
                // and Discount come from that row. Rows whose CouponItemId equals that row's id
                // become the coupon's Items, sorted by ProductPLU.
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                var coupons = new List<Coupon>();
                var coupon = new Coupon();
                List <CartItem> couponItems = null;
                int plu=0;
                try
                {
                    foreach (var c in Order.Items.Where(o => !o.ParentItemId.HasValue && o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        couponItems = new List<CartItem>();
                        // prod may be null here; unlike Items, no row is skipped for a missing
                        // product.
                        var prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, c.ProductPLU).SingleOrDefault();
                        var i = new CartItem { Plu = c.ProductPLU, Qty = c.Quantity, SoldPrice = c.SoldPrice, Product = prod, CouponId = c.id };
                        // PromoCode is taken from the CartItem built for the coupon row itself,
                        // not from any linked item.
                        coupon = new Coupon { Id = c.id, PromoCode = i.Name, DescriptorPlu = c.ProductPLU, Discount = c.SoldPrice };
                        foreach (var co in Order.Items.Where(k => k.CouponItemId == c.id).OrderBy(k => k.ProductPLU))
                        {
                            // Here plu tracks only linked coupon-item PLUs, so a failure on the
                            // coupon row itself logs the previous value or 0.
                            plu = co.ProductPLU;
                            prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, co.ProductPLU).SingleOrDefault();
                            i = new CartItem { Plu = co.ProductPLU, Qty = co.Quantity, SoldPrice = co.SoldPrice, Product = prod, CouponId = c.id };
                            couponItems.Add(i);
                            // Items is assigned only once a coupon has at least one linked row, so
                            // a coupon with none keeps whatever Items the Coupon initializer gives
                            // it.
                            coupon.Items = couponItems;
                        }
                        coupons.Add(coupon);
                    }
                }
                catch (Exception ex)
                {
                    // There is no rebuild. Coupons added before the failure are returned, and the
                    // coupon being built when it failed is left out.
                    string error = "Error for User " + Order.Customer.id + " on Store " + Order.StoreId + " PLU: " + plu + Environment.NewLine + ex.Message + Environment.NewLine + "Application Name: " + ex.Source + Environment.NewLine + "Source Method: " + Environment.NewLine + ex.StackTrace;
                    Trace.TraceError(error);
                }
                return coupons;
            }
        }
        public List<CartItem> OrderItems
        {
            get
            {
                // Builds plain order lines: top-level rows that are neither coupons nor coupon
                // items. They form the same three-level tree as Items, but without the
                // ActiveProducts filter, and each top-level line also gets its product's first
                // category.
                var store = Uow.Instance.RepoOf<Store>().GetById(Order.StoreId);
                var items = new List<CartItem>();
                var plu = 0;
                try
                {
                    foreach (var c in Order.Items.Where(o => !o.ParentItemId.HasValue && !o.CouponItemId.HasValue && !o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        plu = c.ProductPLU;
                        var prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, c.ProductPLU).SingleOrDefault();

                        if (prod != null)
                        {
                            var i = new CartItem { Plu = c.ProductPLU, Qty = c.Quantity, SoldPrice = c.SoldPrice, Product = prod };
                            i.Category = prod.Categories.FirstOrDefault();
                            
                            items.Add(i);

                            foreach (var co in Order.Items.Where(o => o.ParentItemId == c.id).OrderBy(o => o.ProductPLU))
                            {
                                // Children and grandchildren use FirstOrDefault and are kept even
                                // when no product is found, so their Product may be null.
                                prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, co.ProductPLU).FirstOrDefault();
                                var ic = new CartItem { Plu = co.ProductPLU, Qty = co.Quantity, SoldPrice = co.SoldPrice, Product = prod };
                                i.Items.Add(ic);
                                foreach (var cgc in Order.Items.Where(o => o.ParentItemId == co.id).OrderBy(o => o.ProductPLU))
                                {
                                    prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, cgc.ProductPLU).FirstOrDefault();
                                    var icc = new CartItem
                                    {
                                        Plu = cgc.ProductPLU,
                                        Qty = cgc.Quantity,
                                        SoldPrice = cgc.SoldPrice,
                                        Product = prod
                                    };
                                    ic.Items.Add(icc);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    items = new List<CartItem>();
                    // In the fallback, top-level rows are kept even when no product is found, and
                    // Category is never set.
                    foreach (var c in Order.Items.Where(o => !o.ParentItemId.HasValue && !o.CouponItemId.HasValue && !o.CouponId.HasValue).OrderBy(o => o.ProductPLU))
                    {
                        var prod = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, c.ProductPLU).FirstOrDefault();
                        var i = new CartItem { Plu = c.ProductPLU, Qty = c.Quantity, SoldPrice = c.SoldPrice, Product = prod };
                        items.Add(i);

                        foreach (var co in Order.Items.Where(o => o.ParentItemId == c.id).OrderBy(o => o.ProductPLU))
                        {
                            var prod1 = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, co.ProductPLU).FirstOrDefault();
                            var ic = new CartItem { Plu = co.ProductPLU, Qty = co.Quantity, SoldPrice = co.SoldPrice, Product = prod1 };
                            i.Items.Add(ic);
                            foreach (var cgc in Order.Items.Where(o => o.ParentItemId == co.id).OrderBy(o => o.ProductPLU))
                            {
                                var prod2 = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, cgc.ProductPLU).FirstOrDefault();
                                var icc = new CartItem
                                {
                                    Plu = cgc.ProductPLU,
                                    Qty = cgc.Quantity,
                                    SoldPrice = cgc.SoldPrice,
                                    Product = prod2
                                };
                                ic.Items.Add(icc);
                            }
                        }
                    }

                    string error = $@"Error for User { Order.Customer.id } on Store { Order.StoreId } PLU: { plu }{ Environment.NewLine }{ ex.Message }{ Environment.NewLine }Application Name: { ex.Source }{ Environment.NewLine }Source Method: { Environment.NewLine }{ ex.StackTrace }";
                    Trace.TraceError(error);
                }
                // sort by subtotal and keep the delivery fee item last
                CartItem deliveryFeeItem = null;
                // Takes the PLU 814 item out of the list so it can be appended after the sort.
                for (int i = 0; i < items.Count(); i++)
                {
                    if (items[i].Plu == 814)
                    {
                        deliveryFeeItem = items[i];
                        items.RemoveAt(i);
                    }
                }
                // For example, subtotals of 4, 15 and 9 plus the PLU 814 item come out as 15, 9,
                // 4, followed by the 814 item.
                items = items.OrderByDescending(o => o.SubTotal).ToList();
                if (deliveryFeeItem != null)
                {
                    items.Add(deliveryFeeItem);
                }
                return items;
            }
        }
        public int ServiceTime
        {
            get
            {
                // SingleOrDefault throws if more than one row matches the order type and store,
                // and that exception is not caught here. Store is read through Order.Store, while
                // the order type id comes from Order directly.
                var stoHour = Uow.Instance.RepoOf<StoreOrderTypeHour>().GetAll().SingleOrDefault(o => o.OrderTypeId == Order.OrderTypeId && o.StoreId == Store.id);

                // Without a configured row for this store, the default depends only on the order
                // type id.
                return stoHour != null ? stoHour.ServiceTimeInMins : OrderType.DefaultServiceTime(Order.OrderTypeId);
            }
        }

        public bool IsFavorite
        {
            get
            {
                // True for any non-null value, so only whether IsFavorite is set matters, not what
                // it holds.
                return Order.IsFavorite != null ? true : false;
            }
        }
    }
}
