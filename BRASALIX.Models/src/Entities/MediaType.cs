using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A payment kind (card type or gift card), named on receipts.
    /// </summary>
    public class MediaType
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
    }
}
