using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// A message text of a payment processor, by key.
    /// </summary>
    public class PaymentProcessorResource
    {
        [Key]
        public int Id { get; set; }
        public int PaymentProcessorId { get; set; }
        public string ResourceKey { get; set; }
        public string ResourceValue { get; set; }
    }
}
