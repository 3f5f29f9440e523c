/*
 * Builds three up-sell lists for a store and user out of the active products. A product goes to
 * list 1, 2 or 3 when the first entry of its UpSell value is "1", "2" or "3", and its second entry
 * sets the order within that list. For each such product the constructor builds a specialty or
 * plain order-item model over all active products. It then narrows that model's sizes to the
 * product's own plu when that size is offered, and prices it through GetItemPrice, which reads the
 * store and user the constructor keeps.
 */
using BRASALIX.Models;
using System;
using System.Data.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BriveVex.Models
{
    public class UpSellViewModel
    {
        /// <summary>
        /// Public fields, filled only by the constructor, which processes list 1, then 2, then 3,
        /// each following its query's order.
        /// </summary>
        public List<IOrderItemViewModel> Range1;
        public List<IOrderItemViewModel> Range2;
        public List<IOrderItemViewModel> Range3;

        /// <summary>
        /// Kept so GetItemPrice can price against this store's id; CurrentUser supplies the order
        /// type and store default used for every item.
        /// </summary>
        private Store CurrentStore;
        private UserProfile CurrentUser;
        /// <summary>
        /// Products with a null UpSell are skipped. A product whose UpSell names none of the three
        /// ranges is left out of all lists.
        /// </summary>
        public UpSellViewModel(Store store, UserProfile user, IQueryable<Product> ActiveProducts) {
            this.CurrentStore = store;
            this.CurrentUser = user;

            Range1 = new List<IOrderItemViewModel>();
            Range2 = new List<IOrderItemViewModel>();
            Range3 = new List<IOrderItemViewModel>();  

            // first up sell range items
            var upSell1 = ActiveProducts.Where(p => p.UpSell != null && p.UpSell[0] == "1").OrderBy(p => p.UpSell[1]).Distinct();
            // second range
            var upSell2 = ActiveProducts.Where(p => p.UpSell != null && p.UpSell[0] == "2").OrderBy(p => p.UpSell[1]).Distinct();

            // third range
            var upSell3 = ActiveProducts.Where(p => p.UpSell != null && p.UpSell[0] == "3").OrderBy(p => p.UpSell[1]).Distinct();

 
            foreach (var spItem in upSell1) { 
                // Type codes that start with "S", other than "SC", "SB" and "ST", take the
                // specialty path: "SP" is specialty, while "SC" or a null prodType falls to the
                // plain path below.
                if (spItem.prodType != null && spItem.prodType.StartsWith("S") && spItem.prodType != "SC" && spItem.prodType != "SB" && spItem.prodType != "ST")


                {
                    // The specialty model is keyed by category and product name and built over all
                    // active products, not just this up-sell product.
                    var itm = new SpecialtyOrderItemViewModel(spItem.Category, spItem.name, ActiveProducts, CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId);
                    // Narrowing runs only when more than one size is offered and one of them is
                    // this product's plu. Any other item keeps its built name, and its description
                    // and picture are not copied from the product.
                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        // This keeps only the size whose value equals this product's plu, so the
                        // group shows the marked size.
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        // Only one entry is left after RemoveAll, so index 0 is the product's own
                        // size: with sizes "101" and "102" and plu 102, Plu becomes 102 and Name
                        // becomes that size's text.
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }
                    // Price is set after narrowing so it is looked up for the chosen plu rather
                    // than the one the model was built with.
                    itm.Price = GetItemPrice(itm);

                    Range1.Add(itm);

                }
                else
                {
                     // The plain model is keyed by category and subcategory, so every product in
                     // that subcategory can feed its size list.
                     var itm = new OrderItemViewModel(spItem.Category, spItem.SubCategory, ActiveProducts, CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId); 

                    // Same narrowing as the specialty branch, so the plain item also shows the
                    // up-sold size when several are offered.
                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }
                    itm.Price = GetItemPrice(itm);                     
                    Range1.Add(itm);
                }  
            }


            // Repeats the range 1 steps for range 2, filling Range2 instead.
            foreach (var spItem in upSell2)
            {
                if (spItem.prodType != null && spItem.prodType.StartsWith("S") && spItem.prodType != "SC" && spItem.prodType != "SB" && spItem.prodType != "ST")
                {
                    var itm = new SpecialtyOrderItemViewModel(spItem.Category, spItem.name, ActiveProducts, CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId);
                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }
                    itm.Price = GetItemPrice(itm);
                    Range2.Add(itm);

                }
                else
                {
                    var itm = new OrderItemViewModel(spItem.Category, spItem.SubCategory, ActiveProducts, CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId);

                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }

                    itm.Price = GetItemPrice(itm);

                    Range2.Add(itm);
                }
            }

            // Repeats the same steps for range 3, filling Range3.
            foreach (var spItem in upSell3)
            {
                if (spItem.prodType != null && spItem.prodType.StartsWith("S") && spItem.prodType != "SC" && spItem.prodType != "SB" && spItem.prodType != "ST")
                {
                    var itm = new SpecialtyOrderItemViewModel(spItem.Category, spItem.name, ActiveProducts,
                        CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId);
                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }

                    itm.Price = GetItemPrice(itm);

                    Range3.Add(itm);

                }
                else
                {
                    var itm = new OrderItemViewModel(spItem.Category, spItem.SubCategory, ActiveProducts, CurrentUser.StoreDefault.Value, CurrentUser.OrderTypeId);

                    if (itm.SizeSelection != null && itm.SizeSelection.Count() > 1 && itm.SizeSelection.Any(r => r.Value == spItem.plu.ToString()))
                    {
                        itm.SizeSelection.RemoveAll(r => r.Value != spItem.plu.ToString());
                        itm.Plu = int.Parse(itm.SizeSelection[0].Value);
                        itm.Name = itm.SizeSelection[0].Text;
                        itm.Description = spItem.online_description;
                        itm.ImageUrl = spItem.ImageUrl;
                    }
                    itm.Price = GetItemPrice(itm);
                    Range3.Add(itm);
                }
            }

        }

        /// <summary>
        /// Receives the specialty items as well, since they are passed here as an
        /// OrderItemViewModel.
        /// </summary>
        private decimal GetItemPrice(OrderItemViewModel item)
        {
            CartItem ci;
            // A positive SPPlu makes the cart item carry both plus. Zero or a negative value
            // prices Plu alone.
            if (item.SPPlu > 0)
            {
                ci = new CartItem(item.Plu, item.SPPlu);
            }
            else
            {
                ci = new CartItem(item.Plu);
            }

            // The store price has to be applied with the user's order type before UnitPrice is
            // read.
            ci.SetStore(CurrentStore.id, true, CurrentUser.OrderTypeId);


            // Only a positive store price replaces the model's own. A price of 0 from the cart
            // item keeps whatever Price the model was built with.
            if (ci.UnitPrice > 0)
            {
                return ci.UnitPrice;
            }
            else
            {
                return item.Price;
            }
        }
    }
}
