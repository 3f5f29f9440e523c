/*
 * Looks up a product's calorie count for a store by matching it against calorie entries parsed
 * from the franchise's ProductCalorie tag strings. The int-taking GetCalorieCount overloads
 * resolve plu numbers to active products and hand off to the Product-taking overload. That
 * overload checks the store's ShowCalorie flag, picks the subcategory and size to match, and
 * searches the list from GetAllCalories. That list and the rows it came from sit in static fields
 * shared by every caller and franchise. They are rebuilt under a lock only when the franchise's
 * rows differ from the last ones loaded.
 */
using BRASALIX.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BriveVex.Models
{
    /// <summary>
    /// One parsed calorie entry: POSUPC comes from the source row and the other fields come from
    /// one '|'-separated tag.
    /// </summary>
    public class Calorie
    {
        public string POSUPC { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public string Size { get; set; }
        public int CalorieCount { get; set; }
        public int DoubleCalorieCount { get; set; }
    }

    public static class ProductCalorieModel
    {
        /// <summary>
        /// Guards the rebuild of calorieList and oldProductCalorie in GetAllCalories.
        /// </summary>
        static readonly object lockObject = new object();

        /// <summary>
        /// Last built entries, returned by GetAllCalories; it stays null until a rebuild runs and
        /// finishes.
        /// </summary>
        private static List<Calorie> calorieList;
        /// <summary>
        /// The ProductCalorie query the last rebuild came from, compared with each new franchise
        /// query to decide whether to rebuild.
        /// </summary>
        private static IQueryable<ProductCalorie> oldProductCalorie;

        //Calorie Count of Give Plu
        public static int GetCalorieCount(int plu, Guid StoreId, int SPPlu)
        {
            // Both plu and SPPlu are looked up in the same active product list; an unknown SPPlu
            // leaves prodSP null, so the product's own subcategory and size are used.
            var prods = GetActiveProducts(StoreId);
            var prodSP = prods.Where(p => p.plu == SPPlu).FirstOrDefault();
            return GetCalorieCount(prods.Where(p => p.plu == plu).FirstOrDefault(), StoreId, prodSP, true);
        }

        /// <summary>
        /// Calorie Count of Give Plu
        /// </summary>
        /// <param name="plu"></param>
        /// <param name="StoreId"></param>
        /// <returns></returns>
        public static int GetCalorieCount(int plu, Guid? StoreId, Product prodSP = null, bool isSP = true)
        {
            // With no store id the result is 0 before any product or calorie data is loaded.
            if (StoreId == null)
            {
                return 0;
            }
            var prods = GetActiveProducts(StoreId.Value);
            return GetCalorieCount(prods.Where(p => p.plu == plu).FirstOrDefault(), StoreId, prodSP, isSP);
        }

        /// <summary>
        /// Calorie Count of Give Plu
        /// </summary>
        /// <param name="plu"></param>
        /// <param name="StoreId"></param>
        /// <returns></returns>
        public static int GetCalorieCount(int plu, Guid StoreId)
        {
            var prods = GetActiveProducts(StoreId);
            return GetCalorieCount(prods.Where(p => p.plu == plu).FirstOrDefault(), StoreId, null);
        }

        /// <summary>
        /// Calorie Count of Give Plu
        /// </summary>
        /// <param name="prod"></param>
        /// <param name="StoreId"></param>
        /// <returns></returns>
        public static int GetCalorieCount(Product prod, Guid? StoreId, Product prodSP = null, bool isSP = true)
        {
            // Any exception in here, including a null prod when its plu is not among the active
            // products, ends in a return of 0.
            try
            {
                if (StoreId == null)
                {
                    return 0;
                }
                var store = GetStore(StoreId.Value);
                // A store that cannot be found skips this check and goes on to the lookup.
                if (store != null && !store.ShowCalorie)
                {
                    // If this store is not calorie enabled, returns zero
                    return 0;
                }

                var calorieList = GetAllCalories(StoreId.Value);
                // Subcategory starts empty, so for plu 78 and below only entries with an empty
                // SubCategory can match; e.g. plu 50 with no prodSP matches on category, size and
                // UPC with SubCategory "".
                string subCategory = "";
                string Size = prod.Size;
                if (prod.plu > 78)
                {
                    subCategory = prod.SubCategory;
                }
                // With prodSP and isSP, both subcategory and size come from prodSP, overriding the
                // plu check above; with isSP false only the size is taken from it.
                if (prodSP != null && isSP)
                {
                    subCategory = prodSP.SubCategory;
                    Size = prodSP.Size;

                }
                if (prodSP != null && !isSP)
                {
                    Size = prodSP.Size;

                }
                // Takes the first entry whose Category is any of the product's categories and
                // whose SubCategory and Size match exactly, while POSUPC only has to contain
                // prod.PosUPC as a substring.
                var c = calorieList.Where(s => prod.Categories.Any(k => k == s.Category)
                && subCategory == s.SubCategory && s.Size == Size && s.POSUPC.Contains(prod.PosUPC)).FirstOrDefault();
                if (c != null)
                {
                    return c.CalorieCount;
                }
            }
            catch (Exception)
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Get Product Collection for which product calorie are present
        /// </summary>
        /// <param name="StoreId"></param>
        /// <returns></returns>
        private static List<Product> GetActiveProducts(Guid StoreId)
        {
            // Builds the store's online-active products ordered by plu, then drops each plu listed
            // as unavailable for that store.
            var store = Uow.Instance.RepoOf<Store>().GetById(StoreId);

            var prods = Uow.Instance.Repo<IProductDataRepository<Product>>().GetByStore(store, true, true)
                .Where(p => p.online_active == true).OrderBy(p => p.plu) ;

            var unAvailableProducts = Uow.Instance.Repo<IProductDataRepository<ProductUnavailable>>().GetByStore(store, true, true);

            List<Product> avalibleProductlist = prods.ToList();
            foreach (var up in unAvailableProducts)
            {
                // When no active product has that plu, Remove gets null and the list is left as it
                // was.
                avalibleProductlist.Remove(avalibleProductlist.SingleOrDefault(p => p.plu == up.plu));
            }

            return avalibleProductlist;
        }

        public static List<Calorie> GetAllCalories(Guid StoreId)
        {
            // Rows are filtered by the store's franchise, so every store of one franchise gets the
            // same entries.
            var franchiseId = Uow.Instance.RepoOf<Store>().GetById(StoreId).FranchiseId;
            var franchisecalorie = Uow.Instance.RepoOf<ProductCalorie>().GetAll()
                .Where(c => c.FranchiseId == franchiseId);

            // An empty starting set means the first call for a franchise with any rows triggers a
            // build.
            if (oldProductCalorie == null)
            {
                oldProductCalorie = new List<ProductCalorie>().AsQueryable();
            }
            // The cache is rebuilt when this franchise's rows differ from the last loaded set; the
            // result stays shared with other franchises.
            var difference = franchisecalorie.Except(oldProductCalorie);
            // Comparing both ways catches both added and removed rows; when nothing differs, the
            // existing list is returned without parsing.
            if (difference.Count() > 0 || oldProductCalorie.Except(franchisecalorie).Count() > 0)
            {
                lock (ProductCalorieModel.lockObject)
                {
                    // The new list is filled first and then replaces the shared one, so a reader
                    // outside the lock never sees it part-built.
                    var list = new List<Calorie>();
                    // An exception outside the per-entry catch, such as a null CalorieTag,
                    // abandons the whole rebuild and leaves the previous list and rows in place.
                    try
                    {

                        foreach (var pc in franchisecalorie)
                        {
                            // CalorieTag holds entries separated by '~', each with five
                            // '|'-separated fields: Category, SubCategory, Size, CalorieCount and
                            // DoubleCalorieCount.
                            string[] tagdata = pc.CalorieTag.Split(new char[] { '~' });
                            foreach (string tag in tagdata)
                            {
                                var tagD = tag.Split(new char[] { '|' });
                                // An entry with fewer than five fields or a non-numeric count
                                // throws and is dropped on its own; e.g. "A|B|L|200|400~A|B|M|150"
                                // yields one Calorie, because the second entry has only four
                                // fields.
                                try
                                {
                                    list.Add(new Calorie()
                                    {
                                        POSUPC = pc.PosUPC,
                                        Category = tagD[0],
                                        SubCategory = tagD[1],
                                        Size = tagD[2],
                                        CalorieCount = Convert.ToInt32(tagD[3]),
                                        DoubleCalorieCount = Convert.ToInt32(tagD[4])
                                    });
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        // Both fields are set only after the whole parse finishes, so the next
                        // call compares against the rows this list was built from.
                        calorieList = list;
                        oldProductCalorie = franchisecalorie;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return calorieList;
        }

        /// <summary>
        /// Returns the repository result for the id; exceptions from GetById pass on to the caller,
        /// which in the Product-taking GetCalorieCount become a 0.
        /// </summary>
        public static Store GetStore(Guid StoreId)
        {
            var store = new Store();
            try
            {
                store = Uow.Instance.RepoOf<Store>().GetById(StoreId);
            }
            catch (Exception)
            {

                throw;
            }
            return store;
        }
    }
}
