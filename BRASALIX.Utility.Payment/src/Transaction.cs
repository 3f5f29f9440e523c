using System.Xml.Serialization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Request to the DSI client: &lt;TStream&gt;&lt;Transaction&gt;...&lt;/Transaction&gt;&lt;/TStream&gt;.
    /// </summary>
    public class TStream
    {
        public Transaction Transaction { get; set; }
    }

    /// <summary>
    /// One Mercury transaction. Null members are left out of the XML.
    /// </summary>
    public class Transaction
    {
        public string IpAddress { get; set; }
        public string IpPort { get; set; }
        public string MerchantID { get; set; }
        public string OperatorID { get; set; }
        public string TranType { get; set; }
        public string TranCode { get; set; }
        public string InvoiceNo { get; set; }
        public string RefNo { get; set; }
        public string Memo { get; set; }
        public string Frequency { get; set; }
        public string RecordNo { get; set; }
        public Account Account { get; set; }
        public Amount Amount { get; set; }
        public AVS AVS { get; set; }
        public string CVVData { get; set; }
        public TranInfo TranInfo { get; set; }
    }

    /// <summary>
    /// Reply from the DSI client: &lt;RStream&gt;&lt;CmdResponse/&gt;&lt;TranResponse/&gt;&lt;/RStream&gt;.
    /// </summary>
    public class RStream
    {
        public CmdResponse CmdResponse { get; set; }
        public TranResponse TranResponse { get; set; }
    }

    public class CmdResponse
    {
        public const string StatusApproved = "Approved";
        public const string StatusError = "Error";

        /// <summary>
        /// Approved, Declined or Error.
        /// </summary>
        public string CmdStatus { get; set; }
        public string TextResponse { get; set; }
    }

    public class TranResponse
    {
        public string CardType { get; set; }
        public string AuthCode { get; set; }
        public string RecordNo { get; set; }
        public string AcqRefData { get; set; }
        public string ProcessData { get; set; }
        public string AVSResult { get; set; }
        public string CVVResult { get; set; }
        public Amount Amount { get; set; }
    }

    /// <summary>
    /// Data a later void or capture needs, stored with the payment as XML and sent back inside Transaction.
    /// </summary>
    public class TranInfo
    {
        public string AuthCode { get; set; }
        public string AcqRefData { get; set; }
        public string ProcessData { get; set; }
        public string GiftCartAcct { get; set; }
        public decimal? GiftCartBalance { get; set; }

        public bool ShouldSerializeGiftCartBalance()
        {
            return GiftCartBalance.HasValue;
        }
    }
}
