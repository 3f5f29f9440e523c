/*
 * Bundles two stores (ChnagedStore and CurrentStore), an address, a cart and error text into one
 * settable data holder.
 */
using BRASALIX.Models;
using System.Web;

namespace BriveVex.Models
{
    public class AddressViewModel
    {
        public Store ChnagedStore { get; set; }
        public Store CurrentStore { get; set; }
        public Address Address { get; set; }
        public ShoppingCart Cart { get; set; }
        public string Error { get; set; }
    }
}
