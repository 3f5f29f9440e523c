/*
 * Carries an order id together with an image as raw bytes.
 */
using System.Web;

namespace BriveVex.Models
{
    public class SaveImageViewModel
    {
        public int OrderId { get; set; }
        public byte[] ImageArray { get; set; }
    }

}
