/*
 * Read-only display view of an orderable item: names, categories, plu numbers, image, select lists
 * for size, base and quantity, flags that hide the builder or add-to-cart, sub-items and price.
 * Only Calorie is settable.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public interface IOrderItemViewModel
    {
        string[] Categories { get; }
        string Category { get; }
        string Name { get; }
        string Description { get; }
        int Plu { get; }
        int SPPlu { get; }
        string ImageUrl { get; }
        List<SelectListItem> SizeSelection { get; }
        List<SelectListItem> BaseSelection { get; }
        List<SelectListItem> QtySelection { get; }
        bool NoBuilder { get; }
        bool NoAddToCart { get; }
        string NoAddToCartText { get; }
        bool ShowQty { get; }
        List<CartItem> SubItems { get; }
        string Calorie { get; set; }
        decimal Price { get; }
    }
}
