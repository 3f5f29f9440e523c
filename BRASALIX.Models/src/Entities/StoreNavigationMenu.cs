/*
 * Menu entry entity holding routing parts (Area, ControllerName, ActionName), a plain LinkUrl,
 * image and CSS settings, Roles text, DisplayOrder and IsActive. storeId, NavigationMenuId and
 * Exclude are nullable, so a row need not belong to a store or refer to another menu entry.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's own menu entry; with NavigationMenuId and Exclude set it hides that site entry.
    /// </summary>
    public class StoreNavigationMenu
    {
        [Key]
        public int Id { get; set; }
        public Guid? storeId { get; set; }
        public int? NavigationMenuId { get; set; }
        public bool? Exclude { get; set; }
        public string ApplicationName { get; set; }
        public string Name { get; set; }
        public string MenuName { get; set; }
        public string Roles { get; set; }
        public string CssName { get; set; }
        public string Area { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public string LinkUrl { get; set; }
        public string ImageUrl { get; set; }
        public bool? ShowImages { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; }
    }
}
