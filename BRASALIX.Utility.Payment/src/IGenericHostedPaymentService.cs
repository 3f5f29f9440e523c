using System.Collections.Generic;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Hosted (tokenised) card gateway. PaymentService creates it from the store's processor type
    /// name and sets url, credentials and additional data.
    /// </summary>
    public interface IGenericHostedPaymentService
    {
        string url { get; set; }
        string username { get; set; }
        string password { get; set; }
        void SetAdditionalData(Dictionary<string, string> additionalData);
        TransactionResponse PaymentAuth(string token, decimal amount, string zip, bool isGenerateMultitoken, bool charge, decimal serviceFee = 0, decimal tip = 0);
        TransactionResponse PaymentReverse(decimal amount, string tranid, string token);
        TransactionResponse PaymentVoid(string tranid, string token);
    }

    /// <summary>
    /// Hosted gift card gateway, set up the same way as IGenericHostedPaymentService.
    /// </summary>
    public interface IGiftCardPaymentService
    {
        string url { get; set; }
        string username { get; set; }
        string password { get; set; }
        void SetAdditionalData(Dictionary<string, string> additionalData);
        GiftTransactionResponse GetBalance(string giftCardNumber, string pin, string secretKey);
        GiftTransactionResponse Charge(string giftCardNumber, string pin, string secretKey, decimal amount, string currencyCode);
        GiftTransactionResponse Load(string giftCardNumber, decimal amount, string secretKey);
        GiftTransactionResponse Void(long TransactionId, string secretKey);
    }
}
