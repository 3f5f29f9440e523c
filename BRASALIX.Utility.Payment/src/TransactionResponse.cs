/*
 * Groups one hosted-gateway result into transaction identity, error and raw exchange,
 * authorization and card checks, issuer and reference data, and token data. It only holds values,
 * with no checks between fields.
 */
using System;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Outcome of a hosted card call. A non-null Error means the call failed or was reversed.
    /// CardType is the short brand code ("Amex", "Diner", "Disc", "MC", "Visa").
    /// </summary>
    public class TransactionResponse
    {
        /// <summary>
        /// TransactionId is not nullable, so it reads 0 when never set; the client and original ids
        /// stay null when absent.
        /// </summary>
        public long TransactionId { get; set; }
        public long? ClientTransactionId { get; set; }
        public long? OriginalTransactionId { get; set; }
        public string InvoiceNumber { get; set; }
        public string TransactionType { get; set; }
        public string TransactionStatus { get; set; }
        /// <summary>
        /// Unset DateTime fields hold DateTime.MinValue rather than null.
        /// </summary>
        public DateTime TransactionUtcDate { get; set; }

        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public string VoidResponse { get; set; }
        public string RawRequest { get; set; }
        public string RawResponse { get; set; }
        public DateTime RawRequestDateTime { get; set; }
        public DateTime RawResponseDateTime { get; set; }

        public string AuthorizationCode { get; set; }
        /// <summary>
        /// The amounts are nullable, so a reply without them keeps null rather than zero.
        /// </summary>
        public decimal? AuthorizedAmount { get; set; }
        public decimal? SettlementAmount { get; set; }
        public string AvsResultCode { get; set; }
        public string AvsResultText { get; set; }
        public string CvvResultCode { get; set; }
        public string CvvResultText { get; set; }
        public string CardType { get; set; }
        public string MaskedCardNumber { get; set; }
        /// <summary>
        /// FirstDigit is text, while CardTypesFirstDigit holds each brand's leading digit as a
        /// number.
        /// </summary>
        public string FirstDigit { get; set; }

        public string CpcIndicator { get; set; }
        public string CustomerId { get; set; }
        public string Descriptor { get; set; }
        public string EMVIssuerResp { get; set; }
        public string IssuerTransactionId { get; set; }
        public string IssuerValidationCode { get; set; }
        public string Memo { get; set; }
        public string ReferenceNumber { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }

        public string TokenValue { get; set; }
        /// <summary>
        /// TokenRspCode stays null when no token result is set.
        /// </summary>
        public int? TokenRspCode { get; set; }
        public string TokenRspMsg { get; set; }
        public string MultiToken { get; set; }
    }
}
