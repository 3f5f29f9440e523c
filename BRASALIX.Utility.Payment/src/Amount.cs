using System.Xml.Serialization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Used to pass Dollar Amounts, these will always have two decimal places
    /// </summary>
    public class Amount
    {
        /// <summary>
        /// Transaction Money Amount
        /// </summary>
        public decimal? Authorize { get; set; }
        /// <summary>
        /// For Prepaid 0 amount to Check Balance of Gift Card.
        /// </summary>
        public decimal? Purchase { get; set; }
        /// <summary>
        /// Tip Money Amount
        /// </summary>
        public decimal? Gratuity { get; set; }
        /// <summary>
        /// Response From Gift Card
        /// </summary>
        public decimal? Balance { get; set; }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeBalance()
        {
            // XmlSerializer calls the ShouldSerialize methods by name; renaming a property without
            // its matching method leaves that null element written out.
            return Balance.HasValue;
        }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeGratuity()
        {
            return Gratuity.HasValue;
        }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeAuthorize()
        {
            return Authorize.HasValue;
        }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializePurchase()
        {
            return Purchase.HasValue;
        }
    }
}
