// Stands in for the entity types of Heartland's SecureSubmit SDK: the members the payment services read and write.
using System;

namespace SecureSubmit.Entities
{
    /// <summary>
    /// Holds only Zip; the SDK's address also carries street, city, state and country.
    /// </summary>
    public class HpsAddress
    {
        public string Zip { get; set; }
    }

    /// <summary>
    /// Only the address here; the SDK's card holder also has first and last name, phone and e-mail.
    /// </summary>
    public class HpsCardHolder
    {
        public HpsAddress Address { get; set; }
    }

    public class HpsCreditCard
    {
        public string Number { get; set; }
        public string Cvv { get; set; }
        public int ExpMonth { get; set; }
        public int ExpYear { get; set; }
    }

    public class HpsGiftCard
    {
        public string Value { get; set; }
        public string Pin { get; set; }
    }

    public class HpsTransaction
    {
        public long TransactionId { get; set; }
        public long ClientTransactionId { get; set; }
        public string ReferenceNumber { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
        public string EMVIssuerResp { get; set; }
    }

    public class HpsRefund : HpsTransaction { }

    public class HpsReversal : HpsTransaction
    {
        public string AvsResultCode { get; set; }
        public string AvsResultText { get; set; }
        public string CvvResultCode { get; set; }
        public string CvvResultText { get; set; }
        public string CpcIndicator { get; set; }
    }

    /// <summary>
    /// Carries the same address and CVV results as a reversal, plus the authorization code and,
    /// when one was asked for, the multi-use token.
    /// </summary>
    public class HpsAuthorization : HpsReversal
    {
        public string AuthorizationCode { get; set; }
        public HpsTokenData TokenData { get; set; }
    }

    public class HpsTokenData
    {
        public int? TokenRspCode { get; set; }
        public string TokenRspMsg { get; set; }
        public string TokenValue { get; set; }
    }

    /// <summary>
    /// The gateway's stored record of an authorization or charge, as Get returns it.
    /// </summary>
    public class HpsReportTransactionDetails : HpsAuthorization
    {
        public decimal? AuthorizedAmount { get; set; }
        public decimal? SettlementAmount { get; set; }
        public string CardType { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CustomerId { get; set; }
        public string Descriptor { get; set; }
        public string InvoiceNumber { get; set; }
        public string IssuerTransactionId { get; set; }
        public string IssuerValidationCode { get; set; }
        public string Memo { get; set; }
        public long OriginalTransactionId { get; set; }
        public string TransactionStatus { get; set; }
        public string TransactionType { get; set; }
        public DateTime TransactionUtcDate { get; set; }
        public HpsChargeExceptions Exceptions { get; set; }
    }

    public class HpsChargeExceptions
    {
        public SecureSubmit.Infrastructure.HpsGatewayException GatewayException { get; set; }
        public SecureSubmit.Infrastructure.HpsCreditException IssuerException { get; set; }
    }

    public class HpsGiftCardResponse
    {
        public long TransactionId { get; set; }
        public string AuthorizationCode { get; set; }
        public decimal? BalanceAmount { get; set; }
        public decimal? PointsBalanceAmount { get; set; }
        public string Notes { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
    }

    public class HpsGiftCardSale
    {
        public long TransactionId { get; set; }
        public string AuthorizationCode { get; set; }
        public decimal BalanceAmount { get; set; }
        public decimal? PointsBalanceAmount { get; set; }
        public string Notes { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
    }
}
