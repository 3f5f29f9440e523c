using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A card saved by a user at a store: the gateway's reusable token and the card's last four
    /// digits.
    /// </summary>
    public class UserPaymentToken
    {
        [Key]
        public Guid id { get; set; }
        public Guid UserId { get; set; }
        public Guid StoreId { get; set; }
        public int? PaymentProcessorId { get; set; }
        public string CardType { get; set; }
        public string CardNumber { get; set; }
        public string MultiToken { get; set; }
        public bool? IsDeleted { get; set; }
        public DateTime? DeletedDateTime { get; set; }
    }
}
