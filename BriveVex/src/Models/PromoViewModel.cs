using System;
using System.Collections.Generic;
using System.Linq;
using BRASALIX.Models;

namespace BriveVex.Models
{
    /// <summary>
    /// The deals of one menu section: the store's online coupons whose two-letter promo code
    /// prefix is named in the SubCategory of a product of that section (as Coupon.SetStore
    /// matches them), each with the image of the first such product.
    /// </summary>
    public class PromoViewModel
    {
        public string Section { get; private set; }
        public List<HotDeal> Deals { get; private set; }

        public PromoViewModel(Guid storeId, string section)
        {
            Section = section;
            var coupons = Uow.Instance.Repo<IStoreDataRepository<SmartCoupon>>().GetByStore(storeId, true, true).ToList()
                .Where(c => c.available_online == true && c.promocode != null && c.promocode.Length > 1).ToList();
            var products = Uow.Instance.Repo<IStoreDataRepository<Product>>().GetByStore(storeId, true, true).ToList()
                .Where(p => p.Categories.Contains(section) && p.SubCategory != null).OrderBy(p => p.online_sort).ToList();
            Deals = coupons
                .Select(c => new { c, p = products.FirstOrDefault(p => p.SubCategory.ToUpper().Contains(c.promocode.Substring(0, 2).ToUpper())) })
                .Where(x => x.p != null)
                .Select(x => new HotDeal { Coupon = x.c, ImageUrl = x.p.ImageUrl })
                .ToList();
        }
    }
}
