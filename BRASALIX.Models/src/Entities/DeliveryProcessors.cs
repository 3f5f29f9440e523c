using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A third-party delivery service an order type may hand orders to.
    /// </summary>
    public class DeliveryProcessors
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
        public string BaseUrl { get; set; }
        public string ProcessorTypeName { get; set; }
    }
}
