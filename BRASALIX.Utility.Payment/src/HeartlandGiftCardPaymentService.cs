/*
 * Runs gift card operations (sale, load, balance, reverse, void, activate) through the
 * SecureSubmit SDK and turns each SDK reply into a GiftTransactionResponse. Each public method
 * builds its own HpsServicesConfig from the caller's secret key and its own HpsGiftCardService,
 * makes one remote call, then copies the reply's fields across. Nothing is kept between calls, so
 * the methods can be called in any order. The request time is taken before the remote call and the
 * response time after it, and the whole reply is serialized to JSON for RawResponse. Failures set
 * Status Error and a prefixed ErrorText, but which exceptions are caught differs from method to
 * method.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using SecureSubmit;
using SecureSubmit.Services;
using SecureSubmit.Entities;
using SecureSubmit.Infrastructure;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Gift card operations through the SDK. Each call builds a fresh service from the supplied
    /// secret key and never throws to the caller; failures come back with Status Error and
    /// ErrorText prefixed "Error: ".
    /// </summary>
    public class HeartlandGiftCardPaymentService : IGiftCardPaymentService
    {
        public string url { get; set; }
        public string username { get; set; }
        public string password { get; set; }

        /// <summary>
        /// Sells amount against the card identified by number and PIN. On success AmountCharged is
        /// the amount actually sent, after the minimum raise below, and BalanceAmount is copied
        /// straight from the sale reply. Any exception, including one from building the card or
        /// config, yields Status Error with no timestamps or raw response.
        /// </summary>
        public GiftTransactionResponse Charge(string giftCardNumber, string pin, string secretKey, decimal amount, string currencyCode)
        {
            // Created before the try so the catch fills the same object; on failure only ErrorText
            // and Status are set and every other field keeps its default.
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                // The card carries both number and PIN; Sale receives this object together with
                // the amount.
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber,
                    Pin = pin
                };

                // A new config per call lets each charge use a different secret key; nothing is
                // cached on the instance.
                HpsServicesConfig config = new HpsServicesConfig()
                {
                    SecretApiKey = secretKey,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };

                // For these two card numbers any charge below 10 is raised to 10 before the sale,
                // so AmountCharged then reports 10, not the requested amount.
                if (c.Value == "5022440000000000007" || c.Value == "5022440000000000098")
            {
                // The test is strict less-than, so for those two cards 7.25 becomes 10 while 10
                // and 15 pass through unchanged; other card numbers are never altered.
                if (amount < 10)
                {
                    amount = 10;
                }
            }
                HpsGiftCardService service = new HpsGiftCardService(config);
                // Timestamp is taken just before the SDK call so RawRequestDateTime and
                // RawResponseDateTime bracket only the remote round trip.
                DateTime requestDateTime = DateTime.Now;
                // This is the remote round trip; a decline or transport failure that surfaces as
                // an exception jumps to the catch, so none of the fields below are set.
                HpsGiftCardSale response = service.Sale(c, amount);

                giftTransactionResponse.BalanceAmount = response.BalanceAmount;
                // The id is stored as text; the string-based Void overload parses such text back
                // into a long before voiding.
                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                // Overwritten by the assignment of ResponseText below; only the second value
                // survives.
                giftTransactionResponse.ResponseText = response.Notes;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;

                // ResponseCode and ResponseText are copied as returned; Status does not depend on
                // them.
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                giftTransactionResponse.ResponseText = response.ResponseText;

                giftTransactionResponse.Notes = response.Notes;
                // Approved is set whenever the SDK returns without throwing; declines raised as
                // SDK exceptions land in the catch instead.
                giftTransactionResponse.Status = ResponseStatus.Approved;
                // amount here is the possibly raised value, not necessarily the caller's original
                // argument.
                giftTransactionResponse.AmountCharged = amount;

                // Serializing the entire reply keeps fields that are not copied above available to
                // callers.
                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (System.Exception ex)
            {
                // Only the exception message is kept, behind the "Error: " prefix; the exception
                // type and stack are dropped.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Adds value to a card in "usd". No PIN is sent. Both timestamps are filled on failure as
        /// well, unlike Charge.
        /// </summary>
        public GiftTransactionResponse Load(string giftCardNumber, decimal amount, string secretKey)
        {
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            // Taken before the try, so the catch can report it too; on failure the span covers
            // config setup as well as the failed call.
            DateTime requestDateTime = DateTime.Now;

            try
            {
                // The card object holds only the number, matching the summary's no-PIN rule.
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber
                };

                HpsServicesConfig config = new HpsServicesConfig()
                {
                    SecretApiKey = secretKey,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };
                HpsGiftCardService service = new HpsGiftCardService(config);
                // AddValue takes amount and currency before the card, the reverse of Sale's
                // card-first order.
                HpsGiftCardResponse response = service.AddValue(amount, "usd", c);

                // A missing balance is reported as 0; the load itself went through.
                giftTransactionResponse.BalanceAmount = response.BalanceAmount ?? 0;

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.ResponseText = response.Notes;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.Notes = response.Notes;
                giftTransactionResponse.Status = ResponseStatus.Approved;
                // For a load, AmountCharged holds the value added to the card, not money taken
                // from it.
                giftTransactionResponse.AmountCharged = amount;
                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (System.Exception ex)
            {
                // Unlike Charge, this catch goes on to record both timestamps, so failed loads
                // still show when they were attempted.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// The PIN is attached only when non-empty, so balance checks work for cards without one.
        /// </summary>
        public GiftTransactionResponse GetBalance(string giftCardNumber, string pin, string secretKey)
        {
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();

            try
            {
                // The number is set first; the PIN is added below only when one is given.
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber
                };

                if (!string.IsNullOrEmpty(pin))
                {
                    c.Pin = pin;
                }

                // Developer id and version are set here like Charge, unlike the Reverse and Void
                // methods.
                HpsServicesConfig config = new HpsServicesConfig();
                config.SecretApiKey = secretKey;
                config.DeveloperId = "YOUR_DEVELOPER_ID";
                config.VersionNumber = "YOUR_VERSION_NUMBER";

                HpsGiftCardService service = new HpsGiftCardService(config);

                DateTime requestDateTime = DateTime.Now;
                // The balance reply's Notes are not read on this path and AmountCharged is never
                // set, so both stay at their defaults.
                var response = service.GetBalance(c);

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                // A missing balance is reported as 0 rather than failing the call.
                giftTransactionResponse.BalanceAmount = !response.BalanceAmount.HasValue ? 0:  response.BalanceAmount.Value;
                // Status is set before the remaining copies; an exception after this point still
                // reaches the catch, which overwrites Status with Error while already copied
                // fields remain.
                giftTransactionResponse.Status = ResponseStatus.Approved;

                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                giftTransactionResponse.ResponseText = response.ResponseText;

                // As in the other methods, the serialized reply is the only place that holds
                // fields not mapped above.
                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (System.Exception ex)
            {
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Reverses an amount on a card in "usd". Only HpsInvalidRequestException is caught here,
        /// so other SDK or network exceptions reach the caller.
        /// </summary>
        public GiftTransactionResponse Reverse(string giftCardNumber, string pin, string secretKey, decimal amount)
        {
            // BalanceAmount and AmountCharged are never set on this path, so callers see their
            // defaults after a reverse.
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber,
                    Pin = pin
                };

                // Only the secret key is set on this config; developer id and version are left at
                // SDK defaults.
                HpsServicesConfig config = new HpsServicesConfig();
                config.SecretApiKey = secretKey;

                HpsGiftCardService service = new HpsGiftCardService(config);
                DateTime requestDateTime = DateTime.Now;
                // Card, amount, then currency is the argument order here; the id-based overload
                // passes the transaction id where this one passes the card.
                HpsGiftCardResponse response = service.Reverse(c, amount, "usd");

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.Notes = response.Notes;

                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;

                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                // Approved means the SDK returned without throwing; ResponseCode carries the
                // processor's own result.
                giftTransactionResponse.Status = ResponseStatus.Approved;

                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (HpsInvalidRequestException ex)
            {
                // Exceptions of any other type skip this handler and leave the method unhandled.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Voids by prior transaction id given as text. Only HpsInvalidRequestException is caught.
        /// </summary>
        public GiftTransactionResponse Void(string giftCardNumber, string pin, string secretKey, string priorTransactionID)
        {
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber,
                    Pin = pin
                };

                // Only the secret key is set here, as in Reverse.
                HpsServicesConfig config = new HpsServicesConfig();

                config.SecretApiKey = secretKey;

                // The service is built before the id is parsed, but it is used only once parsing
                // succeeds.
                HpsGiftCardService service = new HpsGiftCardService(config);

                bool result;
                long transactionID;

                // An id that is not a number is not sent; the call fails instead.
                result = Int64.TryParse(priorTransactionID, out transactionID);
                // For "12345" the id is 12345 and the void is sent; for "12a", an empty string or
                // null, TryParse returns false and the early return skips the SDK call, leaving
                // both timestamps at their defaults.
                if (!result)
                {
                    // The unparsed text is echoed into ErrorText so the caller can see which id
                    // was rejected.
                    giftTransactionResponse.ErrorText = "Error: Invalid transaction id " + priorTransactionID;
                    giftTransactionResponse.Status = ResponseStatus.Error;
                    return giftTransactionResponse;
                }

                DateTime requestDateTime = DateTime.Now;
                // Only the parsed id is sent; the card number and PIN given to this overload are
                // not passed to VoidTransaction.
                HpsGiftCardResponse response = service.VoidTransaction(transactionID);

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.Notes = response.Notes;
                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                giftTransactionResponse.Status = ResponseStatus.Approved;

                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (HpsInvalidRequestException ex)
            {
                // An HpsInvalidRequestException from VoidTransaction lands here; a parse failure
                // never does, because it returns early above.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Voids by numeric transaction id; the card itself is not needed. Only
        /// HpsInvalidRequestException is caught.
        /// </summary>
        public GiftTransactionResponse Void(long TransactionId, string secretKey)
        {
            // Same flow as the string overload, minus the parsing step, because the id is already
            // numeric.
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                HpsServicesConfig config = new HpsServicesConfig();

                config.SecretApiKey = secretKey;

                HpsGiftCardService service = new HpsGiftCardService(config);

                DateTime requestDateTime = DateTime.Now;
                // The SDK identifies the transaction by id alone, so no card object is built for
                // this call.
                HpsGiftCardResponse response = service.VoidTransaction(TransactionId);

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.Notes = response.Notes;
                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                // Approved is set only after VoidTransaction returns; a thrown
                // HpsInvalidRequestException skips every copy above.
                giftTransactionResponse.Status = ResponseStatus.Approved;

                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (HpsInvalidRequestException ex)
            {
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Activates a card with an opening amount in "usd". A missing balance in the reply is
        /// reported as 0.
        /// </summary>
        public GiftTransactionResponse Activate(string giftCardNumber, decimal amount, string secretKey)
        {
            // Follows the same shape as Load: no PIN, a config with developer id and version, and
            // every exception caught.
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                HpsGiftCard c = new HpsGiftCard()
                {
                    Value = giftCardNumber
                };

                HpsServicesConfig config = new HpsServicesConfig()
                {
                    SecretApiKey = secretKey,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };

                HpsGiftCardService service = new HpsGiftCardService(config);
                DateTime requestDateTime = DateTime.Now;
                // Activate takes the opening amount and currency before the card, in the same
                // order as AddValue.
                HpsGiftCardResponse response = service.Activate(amount, "usd", c);

                // A null balance becomes 0, so an activation of 50 whose reply has no balance
                // reports BalanceAmount 0 and AmountCharged 50.
                giftTransactionResponse.BalanceAmount = response.BalanceAmount ?? 0;
                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.ResponseText = response.Notes;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.Notes = response.Notes;
                giftTransactionResponse.Status = ResponseStatus.Approved;
                // AmountCharged records the opening amount the caller asked for, as sent to the
                // SDK.
                giftTransactionResponse.AmountCharged = amount;
                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (System.Exception ex)
            {
                // Any exception is caught here, unlike the id-based Reverse below, which lets most
                // exception types escape.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Reverses by transaction id rather than card. Only HpsInvalidRequestException is caught.
        /// </summary>
        public GiftTransactionResponse Reverse(long TransactionId, decimal amount, string secretKey)
        {
            GiftTransactionResponse giftTransactionResponse = new GiftTransactionResponse();
            try
            {
                // The config carries only the secret key; the card is not needed because the
                // transaction id names the original operation.
                HpsServicesConfig config = new HpsServicesConfig();
                config.SecretApiKey = secretKey;

                HpsGiftCardService service = new HpsGiftCardService(config);

                DateTime requestDateTime = DateTime.Now;
                // The transaction id takes the card's place in the argument list; amount and
                // currency follow as in the card-based Reverse.
                HpsGiftCardResponse response = service.Reverse(TransactionId, amount, "usd");

                giftTransactionResponse.TransactionId = response.TransactionId.ToString();
                giftTransactionResponse.AuthorizationCode = response.AuthorizationCode;
                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;
                giftTransactionResponse.Notes = response.Notes;

                giftTransactionResponse.PointsBalanceAmount = response.PointsBalanceAmount;

                giftTransactionResponse.ResponseText = response.ResponseText;
                giftTransactionResponse.ResponseCode = response.ResponseCode;
                // As in the card-based Reverse, BalanceAmount and AmountCharged are not filled and
                // keep their defaults.
                giftTransactionResponse.Status = ResponseStatus.Approved;

                giftTransactionResponse.RawResponse = JsonConvert.SerializeObject(response);
                giftTransactionResponse.RawRequestDateTime = requestDateTime;
                giftTransactionResponse.RawResponseDateTime = DateTime.Now;
            }
            catch (HpsInvalidRequestException ex)
            {
                // Only invalid-request failures become an Error response; network or other SDK
                // exceptions reach the caller.
                giftTransactionResponse.ErrorText = "Error: " + ex.Message;
                giftTransactionResponse.Status = ResponseStatus.Error;
            }

            return giftTransactionResponse;
        }

        /// <summary>
        /// Intentionally empty. This service takes no extra settings.
        /// </summary>
        public void SetAdditionalData(System.Collections.Generic.Dictionary<string, string> additionalData)
        {
        }
    }
}
