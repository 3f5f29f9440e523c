using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A payment gateway: ProcessorTypeName names the class that talks to it.
    /// </summary>
    public class PaymentProcessor
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
        public string ProcessorTypeName { get; set; }
        public string OnlinePrimaryURL { get; set; }
        public string OnlineSecondaryURL { get; set; }
        public bool IsHosted { get; set; }
    }
}
