using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// An amount offered for gift card purchase.
    /// </summary>
    public class GiftCardDenomination
    {
        [Key]
        public int id { get; set; }
        public decimal Amount { get; set; }
    }
}
