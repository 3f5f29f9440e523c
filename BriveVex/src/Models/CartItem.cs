/*
 * Models one line of an order, possibly with nested sub-items, and works out its name, calories,
 * price, subtotal and tax from the product data of a given store. SetStore is the entry point: it
 * loads the Product for Plu, builds a specialty item and its default sub-items, fills calorie text
 * and, when asked, runs SetPriceTax on this item, the specialty item and every nested item so
 * their UnitPrice and tax rates are set. SubTotal later calls CalculateSubTotal, which reads those
 * unit prices and applies the swap, half-and-half and free-topping rules, and ItemTax reads
 * SubTotal. Name, SubTotal and TotalItems cache their first result in private fields, so prices
 * and items should be settled before they are read.
 */
using BRASALIX.Models;
using BRASALIX.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using Web.Utility;

namespace BriveVex.Models
{
    /// <summary>
    /// Can nest to any depth: Items holds sub-items and SpecialtyItem holds one specialty line,
    /// each itself a CartItem priced with the same rules.
    /// </summary>
    public class CartItem : ICartItem
    {
        private static Store _store;
        private static Address _address;
        private string _name;
        private decimal _subTotal;
        private List<CartItem> _totalItems;

        /// <summary>
        /// A null id falls back to AppSettings.MasterStoreID, so callers without a store still get
        /// the master store's record.
        /// </summary>
        public Store GetStore(Guid? StoreId)
        {
            if (!StoreId.HasValue)
                StoreId = AppSettings.MasterStoreID;
            return Uow.Instance.RepoOf<Store>().GetById(StoreId.Value);
        }

        public Guid? Id { get; set; }
        public int Plu { get; set; }
        /// <summary>
        /// Only read by SetPriceTax for removed items, where a positive value replaces the default
        /// offset of 61 subtracted from Plu to find the price and tax record.
        /// </summary>
        public int NoOffSet { get; set; }
        public int SPPlu { get; set; }
        public int Qty { get; set; }
        public bool IsRemoved { get; set; }
        public bool Tax1 { get; set; }
        public bool Tax2 { get; set; }
        public bool Tax3 { get; set; }
        public bool Tax4 { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        public int Calorie { get; set; }
        public string CalorieText { get; set; }
        public int DealItemId { get; set; }
        /// <summary>
        /// Each of the four rates is applied to SubTotal and rounded to cents on its own before
        /// summing, using decimal.Round's default to-even rule; for example, a rate of 0.06 on
        /// 10.05 gives 0.603, which rounds to 0.60. A rate left at zero by SetPriceTax adds
        /// nothing.
        /// </summary>
        public decimal ItemTax
        {
            get
            {
                return decimal.Round((TaxRate1 * SubTotal), 2) +
                    decimal.Round((TaxRate2 * SubTotal), 2) +
                    decimal.Round((TaxRate3 * SubTotal), 2) +
                    decimal.Round((TaxRate4 * SubTotal), 2);
            }
        }
        public string Modifier { get; set; }
        public string CatalogId { get; set; }
        public int RentalPeriod { get; set; }

        [XmlIgnore]
        public Guid? StoreId { get; protected set; }
        public Guid? CouponId { get; set; }
        [XmlIgnore]
        public decimal UnitPrice { get; private set; }
        public decimal DefaultPrice { get; set; }
        /// <summary>
        /// Every other constructor chains here, so Qty starts at 1 and Items is never null right
        /// after construction.
        /// </summary>
        public CartItem()
        {
            Qty = 1;
            Items = new List<CartItem>();
        }

        public CartItem(int plu) : this()
        {
            Plu = plu;
        }

        public CartItem(int plu, Guid StoreId)
            : this()
        {
            Plu = plu;
            this.StoreId = StoreId;
        }

        /// <summary>
        /// Same base PLU and specialty PLU marks a modifier item; Name and SetStore both test Plu
        /// == SPPlu for that case.
        /// </summary>
        public CartItem(int basePlu, int spPlu) : this(basePlu)
        {
            SPPlu = spPlu;
        }

        public bool NoBuilder { get; set; }

        public int FreeToppings { get; set; }

        public CartItem SpecialtyItem { get; set; }

        /// <summary>
        /// Sub-items such as toppings, the items CalculateSubTotal calls leftHalf and rightHalf
        /// (PLUs 817 and 818), and removed defaults flagged with IsRemoved.
        /// </summary>
        public List<CartItem> Items { get; set; }

        /// <summary>
        /// Filled by SetStore from OnlineDefaulPlus. In the no-specialty pricing branch, added
        /// items whose PLU is listed here are neither charged nor matched against removed items.
        /// </summary>
        [XmlIgnore]
        public List<int> DefaultPLUs { get; set; }

        /// <summary>
        /// PLUs that TotalItems drops from its result after the list is built.
        /// </summary>
        public List<int> RemovedPLUs { get; set; }

        public string ImageUrl
        {
            get
            {
                if (Product == null)
                    return null;
                return Product.ImageUrl;
            }
        }

        /// <summary>
        /// Built once and cached in _name, so later changes to Product, SpecialtyItem or Items do
        /// not alter it unless the setter is used. An item without a Product returns an empty
        /// string and caches nothing.
        /// </summary>
        public string Name
        {
            get
            {
                if (_name != null)
                    return _name;
                if (Product == null)
                    return "";
                _name = Product.name;
                // A modifier item keeps the bare product name, without specialty or half suffixes.
                if (SPPlu == Plu) return _name; // its mod item
                if (SpecialtyItem != null)
                    _name += " " + SpecialtyItem.Name;
                // Half-and-half naming applies only when the left half exists; a missing right
                // half is treated as having no specialty and gets the build-your-own text after
                // the slash.
                var leftHalf = Items.Find(i => i.Plu == 817);
                var rightHalf = Items.Find(i => i.Plu == 818);
                if (leftHalf != null)
                {
                    CartItem leftSpecialty = leftHalf.Items.Find(i => i.SPPlu > 0);
                    // Inside each half, the first sub-item with a specialty PLU gives the name for
                    // that side, so a result reads like "Product Spec A/Spec B".
                    CartItem rightSpecialty = rightHalf?.Items.Find(i => i.SPPlu > 0);
                    if (leftSpecialty == null && rightSpecialty == null)
                        _name += " " + ResourceManager.Instance["Resource"]["BuildYourOwn"];
                    else
                    {
                        if (leftSpecialty != null)
                            _name += " " + leftSpecialty.Name;
                        else _name += " " + ResourceManager.Instance["Resource"]["BuildYourOwn"];
                        if (rightSpecialty != null)
                            _name += "/" + rightSpecialty.Name;
                        else _name += "/" + ResourceManager.Instance["Resource"]["BuildYourOwn"];
                    }
                }
                return _name;
            }
            set { _name = value; }
        }

        public string Category { get; set; }

        /// <summary>
        /// Loads this item's Product and derived values for the given store, and when setPrice is
        /// true prices this item, its specialty item and two levels of Items. If no product matches
        /// Plu, it returns before StoreId-dependent pricing, leaving prices and tax unset.
        /// </summary>
        public virtual void SetStore(Guid storeId, bool setPrice = false, long? OrderTypeId = null, string ZoneRate = null, List<int> dealBuilderPlus = null)
        {
            Store store = GetStore(storeId);
            StoreId = storeId;
            var prodRepo = Uow.Instance.Repo<IProductDataRepository<Product>>();

            // SingleOrDefault expects at most one product per store and PLU; more than one match
            // would throw.
            Product = prodRepo.GetByStoreAndPlu(store, Plu).SingleOrDefault();
            if (Product == null)
                return;
            NoBuilder = Product.nobuilder;
            if (Product.Categories.Length > 0)
            {
                Category = Product.Categories[0];
            }

            // Starts the calorie total from the main product; the specialty item's sub-products
            // and the specialty PLU itself are added further down.
            Calorie = ProductCalorieModel.GetCalorieCount(Product, StoreId, isSP: true);

            //Set it for modifiers and specialty as well
            Product baseP = Product;
            // A modifier item takes its free toppings and price levels from the first product in
            // the same category that is also in "SP" and has a prodType starting with "P". If
            // there is none, the item's own product is used.
            if (SPPlu == Plu) // its mod item
            {
                baseP = prodRepo.GetByStore(store, true, true).Where(p => p.Categories.Contains(Category) && p.Categories.Contains("SP") && p.prodType != null && p.prodType.StartsWith("P")).FirstOrDefault();
                if (baseP == null)
                    baseP = Product;
            }

            if (baseP.FreeToppings > 0)
                FreeToppings = baseP.FreeToppings;


            // The PLU check keeps repeated SetStore calls from adding a second bottle-deposit
            // line; the new line is priced in the Items loop below.
            if (baseP.BottleDepositPlu.HasValue && !Items.Any(i => i.Plu == baseP.BottleDepositPlu.Value))
            {
                Items.Add(new CartItem(baseP.BottleDepositPlu.Value));
            }
            // Priced at level 1 and before SpecialtyItem exists, so this call never depends on the
            // specialty branch below.
            if (setPrice)
            {
                SetPriceTax(StoreId.Value, 1, OrderTypeId, ZoneRate);
            }
            // The specialty line is built once. Its Plu is SPPlu plus the product's SPOffset, but
            // its Product is looked up by SPPlu itself.
            if (SPPlu > 0 && SpecialtyItem == null)
            {
                // Later calls see a non-null SpecialtyItem and skip this whole block, so its
                // sub-items and calories are not added twice.
                SpecialtyItem = new CartItem(SPPlu + Product.SPOffset);
                SpecialtyItem.StoreId = store.id;
                SpecialtyItem.Product = prodRepo.GetByStoreAndPlu(store, SPPlu).SingleOrDefault();
                if (SpecialtyItem.Product != null)
                {
                    NoBuilder = SpecialtyItem.Product.nobuilder;
                    if (SpecialtyItem.Product.SubPlus != null)
                    {
                        foreach (int plu in SpecialtyItem.Product.SubPlus)
                        {
                            var product = prodRepo.GetByStoreAndPlu(store, plu).SingleOrDefault();
                            if (product != null && product.active)
                            {
                                CartItem cp = new CartItem(plu);
                                cp.StoreId = store.id;
                                cp.Product = product;
                                SpecialtyItem.Items.Add(cp);
                                // Looked up again on each pass of the loop because the calorie
                                // count for a sub-product is taken relative to the specialty
                                // product.
                                Product specialty = prodRepo.GetByStoreAndPlu(store, SpecialtyItem.Plu).SingleOrDefault();
                                Calorie += ProductCalorieModel.GetCalorieCount(product, StoreId, specialty, true);
                            }

                        }
                    }
                    // With a specialty product, its default PLU list replaces any list from the
                    // base product.
                    if (SpecialtyItem.Product.OnlineDefaulPlus != null)
                        DefaultPLUs = SpecialtyItem.Product.OnlineDefaulPlus;
                    Calorie += ProductCalorieModel.GetCalorieCount(SpecialtyItem.Plu, StoreId.Value);
                }
                else Trace.TraceError("Product for PLU {0} is not active. Store {1}", SPPlu, storeId);
            }
            else if (Product.OnlineDefaulPlus != null)
            {
                DefaultPLUs = Product.OnlineDefaulPlus;
            }

            if (Calorie > 0)
                CalorieText = Calorie.ToString() + ResourceManager.Instance["Resource"]["Calorie"];

            // The specialty item is priced at the base product's sub-item level, not level 1.
            if (SpecialtyItem != null & setPrice)
            {
                SpecialtyItem.SetPriceTax(StoreId.Value, baseP.SubItemPriceLevel, OrderTypeId, ZoneRate);
            }
            // Each sub-item gets its Product reloaded for this store; one that is not found is
            // only traced and keeps its earlier prices.
            foreach (var item in Items)
            {

                item.Product = prodRepo.GetByStoreAndPlu(store, item.Plu).SingleOrDefault();
                if (item.Product != null)
                {
                    if (setPrice)
                    {
                        // The price level defaults to the base product's SubItemPriceLevel. If the
                        // product's PriceLevel pairs include one whose key is among the sub-item's
                        // categories, the first such pair's value is used; the check on Key treats
                        // a result with a null Key as no match.
                        int priceLevel = baseP.SubItemPriceLevel;
                        if (Product.PriceLevel != null && Product.PriceLevel.Count() > 0)
                        {
                            var level = Product.PriceLevel.Where(pl => item.Product.Categories.Any(k => k == pl.Key)).FirstOrDefault();
                            if (level.Key != null)
                            {
                                priceLevel = level.Value;
                            }
                        }
                        item.SetPriceTax(StoreId.Value, priceLevel, OrderTypeId, ZoneRate);
                    }
                    // Second-level items always use the base SubItemPriceLevel and are priced even
                    // if their own product was not found.
                    foreach (var modItem in item.Items)
                    {
                        modItem.Product = prodRepo.GetByStoreAndPlu(store, modItem.Plu).SingleOrDefault();
                        if (setPrice)
                            modItem.SetPriceTax(StoreId.Value, baseP.SubItemPriceLevel, OrderTypeId, ZoneRate);
                    }
                }
                else
                {
                    Trace.TraceError("Product for PLU {0} is not active at store {1}", item.Plu, storeId);
                }

            }
            // For wing products with a size, the name becomes "name - size" through the setter, so
            // this text stays cached in _name and Name does not rebuild it.
            if (Product != null)
            {
                if (Product.Category.Contains("Wing"))
                {
                    if (!string.IsNullOrEmpty(Product.Size))
                    {
                        Name = Product.name + " - " + Product.Size;
                    }
                }
            }
        }

        /// <summary>
        /// Sets UnitPrice from the price record for priceLevel, unless SoldPrice already holds a
        /// value, and sets the four tax flags and rates from the product's tax record and the
        /// store's tax rates. With no price record at the level it returns before touching tax.
        /// </summary>
        protected virtual void SetPriceTax(Guid storeId, int priceLevel, long? OrderTypeId, string ZoneRate)
        {

            Store store = GetStore(storeId);
            Store store1 = Uow.Instance.RepoOf<Store>().GetById(storeId);
            int itemPlu = Plu;
            // Removed items are priced under a shifted PLU: for example, Plu 1061 with NoOffSet 0
            // looks up 1000, and with NoOffSet 100 looks up 961.
            if (IsRemoved)
            {
                itemPlu = Plu - 61;
                if (NoOffSet > 0)
                    itemPlu = Plu - NoOffSet;
            }

            // Once SoldPrice is set, for example by a first read of SubTotal, the stored UnitPrice
            // is left unchanged. SetPriceTax therefore has to run before SubTotal is first read
            // for the looked-up price to count.
            if (!SoldPrice.HasValue)
            {
                var productPrice = Uow.Instance.Repo<IProductDataRepository<ProductPrice>>().GetByStoreAndPlu(store, itemPlu).SingleOrDefault(p => p.priceLevel == priceLevel);
                if (productPrice == null)
                    return;

                UnitPrice = productPrice.price;

            }
            var productTax = Uow.Instance.Repo<IProductDataRepository<ProductTax>>().GetByStoreAndPlu(store, itemPlu).FirstOrDefault();
            // Prefers the store tax row for the given order type and falls back to the store's
            // first row. A null OrderTypeId first matches rows whose OrderTypeId is null.
            var taxRate = Uow.Instance.Repo<IStoreDataRepository<TaxRate>>().GetByStore(store1, true, true).Where(t => t.OrderTypeId == OrderTypeId).FirstOrDefault();
            if (taxRate == null)
                taxRate = Uow.Instance.Repo<IStoreDataRepository<TaxRate>>().GetByStore(store1, true, true).FirstOrDefault();
            if (productTax != null && taxRate != null)
            {
                // A zone list such as "1,3" turns on only slots 1 and 3, each only if the product
                // is taxable in that slot; all other slots are forced off. Unknown tokens are
                // ignored.
                if (ZoneRate != null)
                {
                    var zoneSlots = ZoneRate.Split(',');
                    Tax1 = Tax2 = Tax3 = Tax4 = false;
                    foreach (var slot in zoneSlots)
                    {
                        if (slot == "1" && productTax.taxRate1)
                        {
                            Tax1 = true;
                        }
                        if (slot == "2" && productTax.taxRate2)
                        {
                            Tax2 = true;
                        }
                        if (slot == "3" && productTax.taxRate3)
                        {
                            Tax3 = true;
                        }
                        if (slot == "4" && productTax.taxRate4)
                        {
                            Tax4 = true;
                        }
                    }
                }
                else if (store != null && !AppSettings.SpecialTaxRateStates.Contains(store.Address.State))
                {
                    // Without a zone list, and for stores whose state is not in
                    // SpecialTaxRateStates, the product's four flags are copied as they are.
                    Tax1 = productTax.taxRate1;
                    Tax2 = productTax.taxRate2;
                    Tax3 = productTax.taxRate3;
                    Tax4 = productTax.taxRate4;
                }
                else
                {
                    // In the states listed in SpecialTaxRateStates, slot 2 is always turned off
                    // and the other three follow the product.
                    Tax1 = productTax.taxRate1;
                    Tax2 = false;
                    Tax3 = productTax.taxRate3;
                    Tax4 = productTax.taxRate4;
                }

                // A rate is kept only for slots whose flag is on, so ItemTax adds zero for the
                // rest. If either tax record is missing, flags and rates keep their previous
                // values.
                TaxRate1 = Tax1 ? taxRate.taxRate1 : decimal.Zero;
                TaxRate2 = Tax2 ? taxRate.taxRate2 : decimal.Zero;
                TaxRate3 = Tax3 ? taxRate.taxRate3 : decimal.Zero;
                TaxRate4 = Tax4 ? taxRate.taxRate4 : decimal.Zero;
            }
        }

        /// <summary>
        /// Computes this line's price: own UnitPrice plus specialty and sub-item charges, rounded
        /// to cents, then multiplied by Qty. It returns zero when no store can be found. It
        /// recurses into the two halves, which are priced by the same rules.
        /// </summary>
        private decimal CalculateSubTotal()
        {
            if (!StoreId.HasValue)
            {
                // An exception while reading Product.storeId gives a zero subtotal instead of an
                // error.
                try
                {
                    if (Product?.storeId != null)
                        StoreId = Product.storeId;
                }
                catch (Exception)
                {
                    return decimal.Zero;
                }
            }

            if (!StoreId.HasValue)
                return decimal.Zero;
            decimal subTotal = UnitPrice;
            // Store-wide pricing switches come from the StoreGlobal row for this store, or from
            // the master store's row when this store has none.
            StoreGlobal storeGlobal = Uow.Instance.RepoOf<StoreGlobal>().GetAll().Where(g => g.storeId == StoreId).FirstOrDefault();
            if (storeGlobal == null)
            {
                storeGlobal = Uow.Instance.RepoOf<StoreGlobal>().GetAll().Where(g => g.storeId == AppSettings.MasterStoreID).FirstOrDefault();
            }
            // Specialty pricing swaps toppings. Each added topping unit consumes the most
            // expensive remaining removed default that costs at least as much, and is then free. A
            // consumed removed item is charged only when the store applies trade prices and the
            // removed item's category contains "Veggie".
            if (SpecialtyItem != null)
            {
                // A modifier item does not add the specialty price on top of its own.
                if (Plu != SPPlu)
                    subTotal += SpecialtyItem.UnitPrice;

                // For example, removed items at 1.50 and 1.00 with added toppings at 0.75 and
                // 1.25: the 0.75 topping consumes the 1.50 removal and is free, and the 1.25
                // topping finds nothing left at least 1.25 and is charged 1.25.
                List<CartItem> removedDefaultItems = Items.Where(i => i.IsRemoved).OrderByDescending(i => i.UnitPrice).ToList();
                List<CartItem> addedItems = Items.Where(i => !i.IsRemoved && i.UnitPrice > decimal.Zero).OrderBy(i => i.UnitPrice).ToList();
                foreach (CartItem item in addedItems)
                {
                    for (int q = 0; q < item.Qty; q++)
                    {
                        // Matching is done per unit of Qty, so a topping with Qty 2 can consume
                        // two removed defaults.
                        CartItem similarRemoved = removedDefaultItems.FirstOrDefault(i => i.UnitPrice >= item.UnitPrice);
                        if (similarRemoved == null)
                            subTotal += item.UnitPrice;
                        else
                        {
                            var store = GetStore(StoreId.Value);
                            removedDefaultItems.Remove(similarRemoved);
                            if (store.ApplyTradePrice && similarRemoved.Category.Contains("Veggie"))
                                subTotal += similarRemoved.UnitPrice;
                        }
                    }

                }
            }
            else
            {
                // Half-and-half pricing applies only when both PLU 817 and PLU 818 items are
                // present. Otherwise the single-item branch runs.
                var leftHalf = Items.Find(i => i.Plu == 817);
                var rightHalf = Items.Find(i => i.Plu == 818);

                // The whole's free-topping allowance is copied to each half before the halves are
                // priced, so each half gets the same allowance.
                if (leftHalf != null && rightHalf != null)
                {
                    if (FreeToppings > 0)
                    {
                        leftHalf.FreeToppings = FreeToppings;
                        rightHalf.FreeToppings = FreeToppings;
                    }
                    decimal leftSubTotal = leftHalf.CalculateSubTotal();
                    decimal rightSubTotal = rightHalf.CalculateSubTotal();
                    // With halves at 3.00 and 5.00 this adds 4.00 under averaging and 5.00
                    // otherwise.
                    if (storeGlobal.priceGreatestHalfAvg)
                        subTotal += (leftSubTotal + rightSubTotal) / 2;
                    else
                        subTotal += Math.Max(leftSubTotal, rightSubTotal);
                    // After the halves' combined price, every item in Items, including the two
                    // half items themselves, also adds its UnitPrice times Qty.
                    foreach (CartItem item in Items)
                    {
                        subTotal += (item.UnitPrice * item.Qty);
                    }
                }
                else
                {
                    // A sub-item with a specialty PLU is charged as a whole and cancels the
                    // free-topping allowance for the rest of this item.
                    CartItem specialty = Items.FirstOrDefault(i => i.SPPlu > 0);
                    if (specialty != null)
                    {
                        subTotal += specialty.UnitPrice * specialty.Qty;
                        FreeToppings = 0;
                    }
                    List<CartItem> removedDefaultItems = Items.Where(i => i.IsRemoved).OrderByDescending(i => i.UnitPrice).ToList();
                    // Unlike the specialty branch, zero-priced additions are included here, though
                    // only priced ones advance the topping count.
                    List<CartItem> addedItems = Items.Where(i => !i.IsRemoved && i.SPPlu == 0).OrderBy(i => i.UnitPrice).ToList();
                    int count = 0;
                    foreach (CartItem item in addedItems)
                    {
                        if (DefaultPLUs == null || (DefaultPLUs != null && !DefaultPLUs.Contains(item.Plu)))
                        {
                            CartItem similarRemoved = removedDefaultItems.FirstOrDefault(i => i.UnitPrice >= item.UnitPrice);
                            if (similarRemoved == null)
                            {

                                // Example: with FreeToppings 2 and fifthAndSeventhToppingFree set,
                                // five toppings at 1.00 each are counted 1 to 5; numbers 3 and 4
                                // are charged and number 5 is free, giving 2.00.
                                for (int q = 0; q < item.Qty; q++)
                                {
                                    if (item.UnitPrice > 0)
                                    {
                                        count++;
                                    }
                                    if (count > FreeToppings)
                                    {
                                        // A zero-priced unit does not advance count but still
                                        // passes through this check, where it adds nothing.
                                        if (!((count == 5 || count == 7) && storeGlobal.fifthAndSeventhToppingFree))
                                        {
                                            subTotal += item.UnitPrice;
                                        }
                                    }
                                }
                            }
                            else if (similarRemoved != null)
                            {
                                var store = GetStore(StoreId.Value);
                                removedDefaultItems.Remove(similarRemoved);
                                if (store.ApplyTradePrice && similarRemoved.Category.Contains("Veggie"))
                                    subTotal += similarRemoved.UnitPrice;
                            }
                        }
                    }
                }
            }
            // Rounding happens before the Qty multiply, using to-even rounding: 4.125 becomes
            // 4.12, and with Qty 2 the result is 8.24.
            return decimal.Round(subTotal, 2) * Qty;
        }

        [XmlIgnore]
        public Product Product { get; set; }

        /// <summary>
        /// Serialized, unlike UnitPrice. Once set, it fixes SubTotal and stops SetPriceTax from
        /// reloading the unit price.
        /// </summary>
        public decimal? SoldPrice { get; set; }

        /// <summary>
        /// A zero subtotal is never treated as cached, so a line that prices at zero is
        /// recalculated on each read. The first real calculation is also written to SoldPrice,
        /// which freezes it for later reads and SetPriceTax calls.
        /// </summary>
        [XmlIgnore]
        public decimal SubTotal
        {
            get
            {
                if (_subTotal == decimal.Zero)
                {
                    if (SoldPrice != null)
                        _subTotal = decimal.Round((SoldPrice.Value), 2);
                    else
                        SoldPrice = _subTotal = CalculateSubTotal();
                }
                return _subTotal;
            }
            set { _subTotal = value; }
        }

        /// <summary>
        /// Lists the sub-items to display: the specialty's defaults, minus those the customer
        /// removed, plus this item's own items with new PLUs; otherwise this item's own items, or
        /// the product's default PLUs when there are none. RemovedPLUs are taken out last. The
        /// result is cached in _totalItems, so later changes to Items are not reflected.
        /// </summary>
        public List<CartItem> TotalItems
        {
            get
            {
                if (_totalItems == null)
                {
                    List<CartItem> total = new List<CartItem>();
                    if (SpecialtyItem != null)
                    {
                        Store store = GetStore(StoreId);
                        if (SpecialtyItem.Items != null)
                        {

                            foreach (CartItem defaultItem in SpecialtyItem.Items)
                            {
                                // The offset that marks a removed default is the first four
                                // characters of the default product's prodModPLU, or 61 when that
                                // is empty. For example, a default PLU 100 with the 61 offset
                                // counts as removed when Items holds a removed item with Plu 161.
                                int prodModPlu = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, defaultItem.Plu).Select(s => string.IsNullOrEmpty(s.prodModPLU) ? 61 : Convert.ToInt32(s.prodModPLU.Substring(0, 4))).FirstOrDefault();
                                // Only removed entries are checked here. Added items are merged
                                // below, skipping PLUs already in the list.
                                if (Items.FirstOrDefault(p => p.IsRemoved && p.Plu == defaultItem.Plu + prodModPlu) == null)
                                {
                                    total.Add(defaultItem);
                                }
                            }

                        }
                        if (Items != null)
                        {
                            foreach (CartItem item in Items)
                            {
                                CartItem exist = total.Where(s => s.Plu == item.Plu).FirstOrDefault();
                                if (exist == null)
                                    total.Add(item);
                            }
                        }
                    }
                    else
                    {
                        Store store = GetStore(StoreId);
                        // Without a specialty, the product's default PLUs are listed only when the
                        // item has no sub-items at all; each becomes a new CartItem with its
                        // Product attached.
                        total.AddRange(Items ?? new List<CartItem>());
                        if (!total.Any() && Product != null && Product.OnlineDefaulPlus != null)
                        {
                            foreach (int plu in Product.OnlineDefaulPlus)
                            {

                                if (total.Where(l => l.Plu == plu).Count() == 0)
                                {
                                    Product defaultProduct = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStoreAndPlu(store, plu).SingleOrDefault();
                                    total.Add(new CartItem(plu) { Product = defaultProduct });
                                }
                            }
                        }
                    }
                    // Only the first entry with each removed PLU is taken out.
                    if (RemovedPLUs != null)
                    {
                        foreach (int plu in RemovedPLUs)
                        {
                            CartItem removeItem = total.Find(i => i.Plu == plu);
                            if(removeItem != null)
                            {
                                total.Remove(removeItem);
                            }
                        }
                    }
                    _totalItems = total;
                }

                return _totalItems;
            }
            set { _totalItems = value; }
        }

        /// <summary>
        /// Joins the Name of every listed sub-item with ", ", so reading it also triggers the
        /// TotalItems and Name caching.
        /// </summary>
        public string TotalItemsCSV
        {
            get
            {
                if (TotalItems.Count() > 0)
                {
                    var names = TotalItems.Select(S => S.Name).ToList();
                    return string.Join(", ", names);
                }
                return "";
            }
        }

        /// <summary>
        /// XmlSerializer calls these ShouldSerialize methods to leave out null, zero or empty
        /// members, so a missing element reads back as the property's default.
        /// </summary>
        public bool ShouldSerializeId()
        {
            return Id != null;
        }

        public bool ShouldSerializeModifier()
        {
            return Modifier != null;
        }

        public bool ShouldSerializeCatalogId()
        {
            return CatalogId != null;
        }

        public bool ShouldSerializeRentalPeriod()
        {
            return RentalPeriod != 0;
        }

        public bool ShouldSerializeSoldPrice()
        {
            return SoldPrice != null;
        }

        public bool ShouldSerializeTaxRate1()
        {
            return TaxRate1 != decimal.Zero;
        }
        public bool ShouldSerializeTaxRate2()
        {
            return TaxRate2 != decimal.Zero;
        }
        public bool ShouldSerializeTaxRate3()
        {
            return TaxRate3 != decimal.Zero;
        }
        public bool ShouldSerializeTaxRate4()
        {
            return TaxRate4 != decimal.Zero;
        }

        public bool ShouldSerializeItems()
        {
            return Items.Any();
        }

        /// <summary>
        /// Reading this builds and caches TotalItems during serialization if it was not built yet.
        /// </summary>
        public bool ShouldSerializeTotalItems()
        {
            return TotalItems.Any();
        }

    }
}
