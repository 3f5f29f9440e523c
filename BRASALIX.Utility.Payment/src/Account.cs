using System.Xml.Serialization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Card account data for a transaction. Properties left null are omitted or sent empty
    /// according to the serializer's defaults.
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Customer Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Account Number
        /// </summary>
        public string AcctNo { get; set; }
        /// <summary>
        /// Magnetic Stripe Track 2 Data
        /// </summary>
        public string Track2 { get; set; }
        /// <summary>
        /// Expiration Date MMYY
        /// </summary>
        public string ExpDate { get; set; }
        /// <summary>
        /// Card Sequence Number
        /// </summary>
        public string SequenceNo { get; set; }
        /// <summary>
        /// Reference Number From a Previous Voice Authorization
        /// </summary>
        public string AuthCode { get; set; }
    }
}
