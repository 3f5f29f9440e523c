using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A gift card number for sale; IsLocked reserves it for a cart, IsSold marks it activated.
    /// </summary>
    public class GiftCards
    {
        [Key]
        public int Id { get; set; }
        public string CardNumber { get; set; }
        public bool? IsLocked { get; set; }
        public bool IsSold { get; set; }
    }
}
