namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Non-hosted credit card processor, created by PaymentService from the store's processor type name.
    /// </summary>
    public interface ICreditCardService
    {
        string PrimaryServiceURL { get; set; }
        string SecondaryServiceURL { get; set; }
        string MerchantId { get; set; }
        string MerchantKey { get; set; }
        string UserId { get; set; }
        string Password { get; set; }
        string OperatorId { get; set; }
        CreditCardResponse CreditCardPreAuth(string invoiceNo, string acctNo, string ccv, string expDate, decimal amount, string zip, string address, bool checkStore);
        CreditCardResponse CreditCardPreAuthReverse(string invoiceNo, decimal amount, string recordNo, string addtionalRecordData);
    }

    /// <summary>
    /// Non-hosted gift card processor, set up the same way as ICreditCardService.
    /// </summary>
    public interface IGiftCardService
    {
        string PrimaryServiceURL { get; set; }
        string SecondaryServiceURL { get; set; }
        string MerchantId { get; set; }
        string MerchantKey { get; set; }
        string UserId { get; set; }
        string Password { get; set; }
        string OperatorId { get; set; }
        GiftCardResponse GiftCardBalanceCheck(string invoiceNo, string acctNo);
        GiftCardResponse GiftCardNoNSFSale(string invoiceNo, string acctNo, decimal amount);
        GiftCardResponse GiftCardVoidSale(string recordNo, decimal amount, string addtionalRecordData);
    }

    /// <summary>
    /// Result of a credit call. A non-null Error means declined; TranInfo is the XML a later void needs.
    /// </summary>
    public class CreditCardResponse
    {
        public string Error { get; set; }
        public string ResponseXml { get; set; }
        public string TranInfo { get; set; }
        public CardTypes CardType { get; set; }
        public string RecordNo { get; set; }
    }

    /// <summary>
    /// Result of a gift card call. A non-null Error means declined.
    /// </summary>
    public class GiftCardResponse
    {
        public decimal? Balance { get; set; }
        public string Error { get; set; }
        public string ResponseXml { get; set; }
        public string TranInfo { get; set; }
    }
}
