/*
 * Holds one navigation entry as read-only values that the constructor sets once; SubMenu is the
 * only part that changes, and callers add child entries to it after construction.
 */
using System;
using System.Collections.Generic;

namespace BRASALIX.Models
{
    /// <summary>
    /// A navigation entry built from a menu row; action, controller and area stay unset because
    /// entries link by LinkUrl.
    /// </summary>
    public class MenuItem : IMenuItem
    {
        /// <summary>
        /// Each argument is copied into its property without any check, so null strings and a null
        /// storeId or preventRush pass through unchanged.
        /// </summary>
        public MenuItem(string display, string linkUrl, string cssName, string imageUrl, string roles, object routeValues, int id, int? preventRush, Guid? storeId, bool showImagesOnMenu)
        {
            Display = display;
            LinkUrl = linkUrl;
            CssName = cssName;
            ImageUrl = imageUrl;
            Roles = roles;
            RouteValues = routeValues;
            Id = id;
            PreventRush = preventRush;
            StoreId = storeId;
            ShowImagesOnMenu = showImagesOnMenu;
        }

        public string Display { get; }
        public string ActionName { get; }
        public string ControllerName { get; }
        public object RouteValues { get; }
        public string LinkUrl { get; }
        public string ImageUrl { get; }
        public string Area { get; }
        public string CssName { get; }
        public string Roles { get; }
        public int Id { get; }
        public int? PreventRush { get; }
        public bool ShowImagesOnMenu { get; }
        public Guid? StoreId { get; }
        /// <summary>
        /// Each item gets its own empty list. The reference is get-only, but children are added to
        /// it in place.
        /// </summary>
        public IList<IMenuItem> SubMenu { get; } = new List<IMenuItem>();
    }
}
