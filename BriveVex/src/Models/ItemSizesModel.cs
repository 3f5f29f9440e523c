/*
 * Holds a chosen size string together with the list of size options offered for it.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace BriveVex.Models
{
    public class ItemSizesModel
    {
        public ItemSizesModel()
        {
            
        }

        public string Size { get; set; }
        public List<SelectListItem> SizeSelection { get; set; }
    }
}
