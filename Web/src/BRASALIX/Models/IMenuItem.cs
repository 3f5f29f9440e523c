/*
 * Declares a read-only menu entry that carries display, link, image and role data, plus child
 * entries for nested menus.
 */
using System;
using System.Collections.Generic;

namespace BRASALIX.Models
{
    public interface IMenuItem
    {
        string Display { get; }
        string ActionName { get; }
        string ControllerName { get; }
        object RouteValues { get; }
        string LinkUrl { get; }
        string ImageUrl { get; }
        string Area { get; }
        string CssName { get; }
        string Roles { get; }
        int Id { get; }
        int? PreventRush { get; }
        bool ShowImagesOnMenu { get; }
        Guid? StoreId { get;}
        /// <summary>
        /// Children are IMenuItem too, so menus can nest to any depth.
        /// </summary>
        IList<IMenuItem> SubMenu { get; }
    }
}
