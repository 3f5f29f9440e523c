// Stands in for the services of Heartland's SecureSubmit SDK. No gateway is reached: every authorization, charge,
// gift sale, activation and load is declined unless a test sets HpsStandIn.Approve; reversals, voids, refunds and
// balances work on the transactions and card balances this process holds in memory.
using System;
using System.Collections.Generic;
using System.Threading;
using SecureSubmit.Entities;
using SecureSubmit.Infrastructure;

namespace SecureSubmit
{
    /// <summary>
    /// The stand-in gateway's switch and memory. Only tests set Approve.
    /// </summary>
    public static class HpsStandIn
    {
        public static bool Approve;
        private static long lastId;
        internal static readonly Dictionary<long, HpsReportTransactionDetails> Credit = new Dictionary<long, HpsReportTransactionDetails>();
        internal static readonly Dictionary<string, decimal> GiftBalances = new Dictionary<string, decimal>();
        internal static readonly Dictionary<long, KeyValuePair<string, decimal>> GiftPosts = new Dictionary<long, KeyValuePair<string, decimal>>();

        internal static long NextId()
        {
            return Interlocked.Increment(ref lastId);
        }

        internal static HpsCreditException Decline(long id, string code, string text)
        {
            return new HpsCreditException(id, HpsExceptionCodes.CardDeclined, "The card was declined.",
                new HpsCreditExceptionDetails { IssuerResponseCode = code, IssuerResponseText = text });
        }

        internal static HpsInvalidRequestException NotFound(object key)
        {
            return new HpsInvalidRequestException(HpsExceptionCodes.InvalidOriginalTransaction, "No transaction found for " + key + ".");
        }
    }
}

namespace SecureSubmit.Services
{
    public class HpsServicesConfig
    {
        public string SecretApiKey { get; set; }
        public string DeveloperId { get; set; }
        public string VersionNumber { get; set; }
    }

    public class HpsCreditService
    {
        /// <summary>
        /// The config is ignored here. The SDK's services use it, chiefly the secret API key, to
        /// authenticate with the gateway.
        /// </summary>
        public HpsCreditService(HpsServicesConfig config) { }

        /// <summary>
        /// Amount and currency go unchecked here, unlike the SDK. The SDK rejects a negative amount
        /// or a currency other than USD with an invalid-request exception before sending anything.
        /// </summary>
        public HpsAuthorization Authorize(decimal amount, string currency, string token, HpsCardHolder cardHolder = null, bool requestMultiUseToken = false)
        {
            return Process("Authorize", amount, token, cardHolder, requestMultiUseToken);
        }

        /// <summary>
        /// The currency, descriptor, partial-authorization flag, details and gratuity are dropped
        /// here, where the SDK sends them to the gateway. A charge is stored like an authorization
        /// except for its type.
        /// </summary>
        public HpsAuthorization Charge(decimal amount, string currency, string token, HpsCardHolder cardHolder = null, bool requestMultiUseToken = false,
            string descriptor = null, bool allowPartialAuth = false, object details = null, decimal gratuity = 0)
        {
            return Process("Charge", amount, token, cardHolder, requestMultiUseToken);
        }

        /// <summary>
        /// The stored object itself is returned, so later Reverse, Refund and Void calls change
        /// what an earlier Get or Authorize handed back. The SDK builds a new object from each
        /// gateway reply.
        /// </summary>
        public HpsReportTransactionDetails Get(long transactionId)
        {
            lock (HpsStandIn.Credit)
            {
                HpsReportTransactionDetails d;
                if (!HpsStandIn.Credit.TryGetValue(transactionId, out d))
                    throw HpsStandIn.NotFound(transactionId);
                return d;
            }
        }

        public HpsReversal Reverse(long transactionId, decimal amount)
        {
            var d = Get(transactionId);
            d.SettlementAmount -= amount;
            var r = Result<HpsReversal>(d);
            r.AvsResultCode = d.AvsResultCode;
            r.AvsResultText = d.AvsResultText;
            r.CvvResultCode = d.CvvResultCode;
            r.CvvResultText = d.CvvResultText;
            return r;
        }

        public HpsRefund Refund(decimal amount, string currency, long transactionId, HpsCardHolder cardHolder = null, object details = null)
        {
            var d = Get(transactionId);
            d.SettlementAmount -= amount;
            return Result<HpsRefund>(d);
        }

        public HpsTransaction Void(long transactionId)
        {
            var d = Get(transactionId);
            d.SettlementAmount = 0;
            d.TransactionStatus = "V";
            return Result<HpsTransaction>(d);
        }

        private static T Result<T>(HpsReportTransactionDetails d) where T : HpsTransaction, new()
        {
            return new T { TransactionId = HpsStandIn.NextId(), ReferenceNumber = d.ReferenceNumber, ResponseCode = "00", ResponseText = "APPROVAL" };
        }

        /// <summary>
        /// The token is taken for the card number: its first digit gives the card type and it is
        /// masked to that digit and the last four. AVS is a zip match when a zip is sent.
        /// </summary>
        private static HpsAuthorization Process(string type, decimal amount, string token, HpsCardHolder cardHolder, bool multiUse)
        {
            long id = HpsStandIn.NextId();
            if (!HpsStandIn.Approve)
                throw HpsStandIn.Decline(id, "05", "DECLINE");
            bool zip = !string.IsNullOrEmpty(cardHolder?.Address?.Zip);
            var d = new HpsReportTransactionDetails
            {
                TransactionId = id,
                ReferenceNumber = id.ToString("D12"),
                ResponseCode = "00",
                ResponseText = "APPROVAL",
                AuthorizationCode = (id % 1000000).ToString("D6"),
                AvsResultCode = zip ? "Z" : "U",
                AvsResultText = zip ? "ZIP MATCH" : "AVS NOT AVAILABLE",
                CvvResultCode = "M",
                CvvResultText = "MATCH",
                AuthorizedAmount = amount,
                SettlementAmount = amount,
                CardType = token[0] == '3' ? "Amex" : token[0] == '4' ? "Visa" : token[0] == '5' ? "MC" : token[0] == '6' ? "Disc" : null,
                MaskedCardNumber = token.Length > 4 ? token.Substring(0, 1) + new string('*', token.Length - 5) + token.Substring(token.Length - 4) : token,
                TransactionStatus = "A",
                TransactionType = type,
                TransactionUtcDate = DateTime.UtcNow,
                TokenData = multiUse ? new HpsTokenData { TokenRspCode = 0, TokenRspMsg = "Success", TokenValue = Guid.NewGuid().ToString("N") } : null
            };
            lock (HpsStandIn.Credit)
                HpsStandIn.Credit[id] = d;
            return d;
        }
    }

    public class HpsGiftCardService
    {
        /// <summary>
        /// As in the credit service, the config is ignored.
        /// </summary>
        public HpsGiftCardService(HpsServicesConfig config) { }

        public HpsGiftCardResponse Activate(decimal amount, string currency, HpsGiftCard giftCard)
        {
            return Post(giftCard.Value, amount, true);
        }

        public HpsGiftCardResponse AddValue(decimal amount, string currency, HpsGiftCard giftCard)
        {
            return Post(giftCard.Value, amount, true);
        }

        public HpsGiftCardSale Sale(HpsGiftCard giftCard, decimal amount)
        {
            var r = Post(giftCard.Value, -amount, true);
            return new HpsGiftCardSale { TransactionId = r.TransactionId, AuthorizationCode = r.AuthorizationCode, BalanceAmount = r.BalanceAmount.Value, ResponseCode = r.ResponseCode, ResponseText = r.ResponseText };
        }

        /// <summary>
        /// A card this gateway has never loaded has no balance.
        /// </summary>
        public HpsGiftCardResponse GetBalance(HpsGiftCard giftCard)
        {
            lock (HpsStandIn.GiftBalances)
            {
                decimal balance;
                bool known = HpsStandIn.GiftBalances.TryGetValue(giftCard.Value, out balance);
                return new HpsGiftCardResponse { TransactionId = HpsStandIn.NextId(), BalanceAmount = known ? balance : (decimal?)null, ResponseCode = "0", ResponseText = "Success" };
            }
        }

        public HpsGiftCardResponse Reverse(HpsGiftCard giftCard, decimal amount, string currency)
        {
            lock (HpsStandIn.GiftBalances)
            {
                if (!HpsStandIn.GiftBalances.ContainsKey(giftCard.Value))
                    throw HpsStandIn.NotFound(giftCard.Value);
                return Post(giftCard.Value, amount, false);
            }
        }

        public HpsGiftCardResponse Reverse(long transactionId, decimal amount, string currency)
        {
            lock (HpsStandIn.GiftBalances)
                return Post(Posted(transactionId).Key, amount, false);
        }

        public HpsGiftCardResponse VoidTransaction(long transactionId)
        {
            lock (HpsStandIn.GiftBalances)
            {
                var p = Posted(transactionId);
                HpsStandIn.GiftPosts.Remove(transactionId);
                return Post(p.Key, -p.Value, false);
            }
        }

        private static KeyValuePair<string, decimal> Posted(long transactionId)
        {
            KeyValuePair<string, decimal> p;
            if (!HpsStandIn.GiftPosts.TryGetValue(transactionId, out p))
                throw HpsStandIn.NotFound(transactionId);
            return p;
        }

        /// <summary>
        /// Adds delta (negative for a sale) to the card's balance; a balance may not go below 0.
        /// </summary>
        private static HpsGiftCardResponse Post(string card, decimal delta, bool needsApproval)
        {
            lock (HpsStandIn.GiftBalances)
            {
                long id = HpsStandIn.NextId();
                if (needsApproval && !HpsStandIn.Approve)
                    throw HpsStandIn.Decline(id, "05", "DECLINE");
                decimal balance;
                HpsStandIn.GiftBalances.TryGetValue(card, out balance);
                if (balance + delta < 0)
                    throw HpsStandIn.Decline(id, "51", "INSUFFICIENT FUNDS");
                HpsStandIn.GiftBalances[card] = balance + delta;
                HpsStandIn.GiftPosts[id] = new KeyValuePair<string, decimal>(card, delta);
                return new HpsGiftCardResponse { TransactionId = id, AuthorizationCode = (id % 1000000).ToString("D6"), BalanceAmount = balance + delta, ResponseCode = "0", ResponseText = "Success" };
            }
        }
    }
}
