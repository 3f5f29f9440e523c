/*
 * Carries the outcome of a gift or loyalty card transaction back to callers: balances, the charged
 * amount, gateway codes, error text, and the raw request and reply with their times.
 */
using System;

namespace BRASALIX.Utility.Payment
{
    public class GiftTransactionResponse
    {
        public string AuthorizationCode { get; set; }

        public decimal BalanceAmount { get; set; }

        public decimal AmountCharged { get; set; }

        /// <summary>
        /// Split-tender values are strings rather than decimals, so any parsing is left to callers.
        /// </summary>
        public string SplitTenderCardAmount { get; set; }

        public string SplitTenderBalanceDue { get; set; }

        /// <summary>
        /// Nullable, so null can show that no points balance was set, while BalanceAmount defaults
        /// to 0.
        /// </summary>
        public decimal? PointsBalanceAmount { get; set; }
        public string Rewards { get; set; }

        public string Notes { get; set; }
        public string TransactionId { get; set; }
        public string ClientTransactionId { get; set; }

        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
        public string ReferenceNumber { get; set; }
        public string EMVIssuerResp { get; set; }

        public string ErrorText { get; set; }
        public string Error { get; set; }

        public ResponseStatus Status { get; set; }
        public string RawResponse { get; set; }
        public string RawRequest { get; set; }
        /// <summary>
        /// When left unset, these DateTime properties hold DateTime.MinValue.
        /// </summary>
        public DateTime RawRequestDateTime { get; set; }
        public DateTime RawResponseDateTime { get; set; }
    }
}
