/*
 * Builds the model for an event's merchandise order page. The store constructor finds the
 * franchise's event by name and loads its pickup dates. It then turns the store's active online
 * products in the event's category into one MerchItem per subcategory, priced and taxed from that
 * subcategory's first product. The totals are computed each time they are read from the items' Qty
 * values, so they follow quantities set after construction. The parameterless constructor leaves
 * MerchItems null, so MerchItems must be set before SubTotal or TotalTax is read.
 */
using BriveVex;
using BriveVex.Models;
using BRASALIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace BRASALIX.Models
{
    /// <summary>
    /// One orderable line that stands for a whole subcategory. Plu holds the default product, and
    /// each SizeSelection entry carries another product's PLU as its value.
    /// </summary>
    public class MerchItem
    {
        public string[] Categories { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Plu { get; set; }

        public int SPPlu { get; set; }
        public decimal Amount { get; set; }
        public string ImageUrl { get; set; }
        public int Qty { get; set; }
        public List<SelectListItem> SizeSelection {get;set;}

        public List<SelectListItem> BaseSelection { get; set; }
        public List<SelectListItem> QtySelection { get; set; }

        public decimal Price { get; set; }

        public string  Calorie { get; set; }

        public decimal Plu_Tax { get; set; }


    }

    public class MerchViewModel
    {
        /// <summary>
        /// Set only by the store constructor, and queried again for each subcategory.
        /// </summary>
        private IQueryable<Product> ActiveProducts;

        public int EventId { get; set; }

        public int OrderTypeId { get; set; }
        public Events Event { get; private set; }
        public string EventDate { get; set; }

        public string EventTime { get; set; }


        /// <summary>
        /// Example: one item with Qty 2, Price 5 and Plu_Tax 0.40, plus a ServiceFee of 1, gives 10
        /// + 0.80 + 1 = 11.80.
        /// </summary>
        public decimal TotalAmount { get { return SubTotal + TotalTax + ServiceFee; } }
        /// <summary>
        /// Plu_Tax is per unit, so it is multiplied by Qty; items with Qty 0 or less add nothing.
        /// </summary>
        public decimal TotalTax { get { decimal tax = 0;
                foreach (var m in MerchItems.Where(s => s.Qty > 0))
                {
                    tax += m.Qty * m.Plu_Tax;
                }
                return tax;
            } }
        public decimal ServiceFee { get; set; }
        public decimal SubTotal { get { decimal subtotal = 0;
                foreach (var m in MerchItems.Where(s => s.Qty > 0))
                {
                    subtotal += m.Qty * m.Price;
                }
                return subtotal;
            } }
        public List<MerchItem> MerchItems { get; set; }

        public Store Store { get; set; }

        public List<SelectListItem> EventDates { get; set; }

        public Address ShippingAddress { get; set; }

        /// <summary>
        /// Set only for delivery events; for other events it stays 0.
        /// </summary>
        public int DeliveryPlu { get; private set; }

        private List<SelectListItem> GetEventDates(int eventId)
        {
            var eventDates = Uow.Instance.RepoOf<EventDates>().Get(w => w.EventID == eventId).ToList();
            List<SelectListItem> selectList = new List<SelectListItem>();
            // The placeholder comes first with an empty Value; each date then uses the same
            // MM/dd/yyyy string as both its text and its value.
            selectList.Add(new SelectListItem() { Text = "Select Pickup Date", Value = "" });
            foreach (var edt in eventDates)
            {
                var strDt = edt.EventDate.ToString("MM/dd/yyyy");
                selectList.Add(new SelectListItem() { Text = strDt, Value = strDt});
            }
            return selectList;
        }

        public MerchViewModel()
        {

        }

        public MerchViewModel(Store store, string eventName)
        {
            Event = Uow.Instance.Repo<EventsRepository>().GetByEventName(store.Franchise.id, eventName);
            
            EventId = Event.ID;
            OrderTypeId = Event.OrderTypeId;
            EventDates = this.GetEventDates(EventId);
            this.Store = store;
            // The category match ignores case and surrounding spaces on both sides, and
            // online_sort sets the order used to pick defaults.
            ActiveProducts = Uow.Instance.Repo<IProductDataRepository<Product>>()
                        .GetByStore(store, true, true)
                        .Where(p => p.online_active == true && p.Category.Trim().ToLower() == Event.ProductCategory.Trim().ToLower())
                        .OrderBy(p => p.online_sort);

            // The grouping supplies only the distinct subcategory keys; the products for each key
            // are queried again below.
            var subCategories = ActiveProducts.GroupBy(w => w.SubCategory)
                .Select(w => w).ToList();

            this.MerchItems = new List<MerchItem>();
            foreach (var subCat in subCategories)
            {
                var subCategory = subCat.Key;
                var selections = ActiveProducts.Where(w => w.SubCategory == subCategory).ToList();
            
                int defaultPlu = 0;
                List<SelectListItem> sizes = new List<SelectListItem>();
                int cnt = 0;
                foreach (var product in selections)
                {
                    // The first product in online_sort order becomes the default PLU used for the
                    // item's price and tax.
                    if (cnt == 0)
                    {
                        defaultPlu = product.plu;
                    }
                    cnt += 1;
                    // Products without a Size add no option, so a subcategory with no sized
                    // products gets an empty size list.
                    if (!string.IsNullOrEmpty(product.Size))
                    {
                        sizes.Add(new SelectListItem() { Value = product.plu.ToString(), Text = product.Size });
                    }
                }
                List<SelectListItem> qtySelection = new List<SelectListItem>();
                // Quantity choices run from 0 through 10.
                for (int i = 0; i < 11; i++)
                {
                    qtySelection.Add(new SelectListItem() { Value = i.ToString(), Text = i.ToString() });
                }

                
       
           
                // Only an active price for this store counts; with none, the item is priced at 0.
                var productPrice = Uow.Instance.RepoOf<ProductPrice>().Get().Where(w => w.plu == defaultPlu && w.storeId == store.id && w.active == true).FirstOrDefault();
                var price = 0.0M;
                if (productPrice != null)
                    price = productPrice.price;
                // A one-unit CartItem for the default PLU, set to this store and order type,
                // serves only to obtain the per-unit tax.
                CartItem itemVm = new CartItem(defaultPlu) { SoldPrice = price, Qty = 1, DefaultPrice = price };
                itemVm.SetStore(store.id, true, OrderTypeId);
                var merchItem = new MerchItem();
                merchItem.SizeSelection = new List<SelectListItem>();
                merchItem.QtySelection = new List<SelectListItem>();
                merchItem.Plu = defaultPlu;
                merchItem.SizeSelection = sizes;
                merchItem.QtySelection = qtySelection;
                // Description carries the subcategory name; Name, Category and ImageUrl are left
                // unset.
                merchItem.Description = subCategory;
                merchItem.Price = price;
                merchItem.Plu_Tax = itemVm.ItemTax;
                this.MerchItems.Add(merchItem);
            }
            if (Event.OrderTypeId == (int)OrderTypes.Delivery)
            {
                // A delivery event needs a DeliveryPlu value, because .Value is read without a
                // check.
                DeliveryPlu = Event.DeliveryPlu.Value;
            }
        }
    }
}
