/*
 * Groups menu items under one category with a name, image, description and link. Items starts as
 * an empty list, so callers can add to it right away.
 */
using System;
using System.Collections.Generic;

namespace BriveVex.Models
{
    public class MenuCategory
    {
        public String Name { get; set; }
        public String Image { get; set; }
        public String Description { get; set; }
        public String Link { get; set; }
        public String Category { get; set; }

        public Boolean ShowImagesOnMenu { get; set; }

        public List<IOrderItemViewModel> Items = new List<IOrderItemViewModel>();
    }
}
