/*
 * Sends card payment requests to the payment gateway's REST API and turns its JSON replies into
 * TransactionResponse objects. PaymentAuth, PaymentRefund and PaymentVoid each serialize a request
 * object and pass it to Request, which builds the endpoint from the host of the url property.
 * Request then calls SendRequest, which posts the body with the password property as api-key and
 * the caller's token as mobilejwt. PaymentAuth voids an approved transaction through PaymentVoid
 * when its AVS code is not accepted, and PaymentReverse wraps PaymentVoid. The url and password
 * properties must be set before any call, and each call to Request overwrites url.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRASALIX.Utility;
using System.Net.Http;
using System.Net.Http.Headers;
using RestSharp;
using Newtonsoft.Json;
using System.Collections;
using System.Xml.Linq;
using System.Net;
using System.Globalization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Connection settings live in public properties, and Request writes back to url, so all calls
    /// on one instance share and overwrite that value.
    /// </summary>
    public class ClearentPaymentService : IGenericHostedPaymentService
    {
        /// <summary>
        /// Gateway address. Only its host is used: the scheme is forced to https and the path is
        /// rebuilt on every call.
        /// </summary>
        public string url { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Sent as the api-key header on every request.
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// Runs an authorization, or a sale when charge is true. Any exception inside, including
        /// JSON or number parsing failures, ends in the outer catch and comes back in Error rather
        /// than being thrown.
        /// </summary>
        public TransactionResponse PaymentAuth(string token, decimal amount, string zip, bool isGenerateMultitoken, bool charge, decimal serviceFee = 0, decimal tip = 0)
        {
            string request = "";
            try
            {
                var tranType = TranType.auth.ToString();

                if (charge)
                {
                    tranType = TranType.sale.ToString();

                }

                // The fee is taken out of amount so the two are sent separately. Amount 25.00 with
                // fee 2.50 sends amount "22.50" and service-fee "2.50". A zero fee is not
                // subtracted and goes out as "0.00".
                if (serviceFee > 0)
                {
                    amount = amount - serviceFee;
                }

                // InvariantCulture keeps a period as the decimal separator whatever the server
                // locale, and "0.00" rounds to two places.
                ClearentRequest clearentRequest = new ClearentRequest()
                {
                    type = tranType,
                    amount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", amount),
                    servicefee = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", serviceFee),
                    softwaretype = "Ixbeno-OLO",
                    softwaretypeversion = "1.1",
                    billing = new billing
                    {
                        zip = zip
                    },
                    checkfieldmid = false
                };

                // When this flag is false, create-token is still serialized, with the value false.
                if (isGenerateMultitoken)
                {
                    clearentRequest.createtoken = true;
                }

                // Tip is sent only for sales, so auth requests leave tip-amount null.
                if(tranType == TranType.sale.ToString())
                {
                    clearentRequest.tipamount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", tip);
                }

                request = JsonConvert.SerializeObject(clearentRequest);
                // Local time taken just before the call and stored as RawRequestDateTime.
                DateTime rqstDtTm = DateTime.Now;

                var result = Request(token, password, tranType, url, request);

                CTResponse ctResponse = JsonConvert.DeserializeObject<CTResponse>(result);

                // An Error block in the payload marks a gateway failure. It is returned as an
                // error response before any AVS check or void is done.
                if (ctResponse.Payload.Error != null)
                {
                    // Process error here    
                    try
                    {
                        string resultCode = ctResponse.Payload.Error.ResultCode;
                        string displayMessage = ctResponse.Payload.Error.ErrorMessage;

                        // When a transaction block is also present, its result code and display
                        // message replace the generic error values.
                        if (ctResponse.Payload.Transaction != null)
                        {
                            resultCode = ctResponse.Payload.Transaction.ResultCode;
                            displayMessage = ctResponse.Payload.Transaction.DisplayMessage;
                        }

                        // If Transaction is null, reading Created throws. The inner catch then
                        // builds the response from the Error block alone, stamped with the local
                        // time.
                        TransactionResponse errorResponse = new TransactionResponse()
                        {
                            ErrorCode = resultCode,
                            Error = displayMessage,
                            RawResponse = result,
                            RawRequest = request,
                            RawRequestDateTime = rqstDtTm,
                            RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created)
                        };
                        return errorResponse;
                    }
                    catch (Exception)
                    {
                        TransactionResponse errorResponse = new TransactionResponse()
                        {
                            ErrorCode = ctResponse.Payload.Error.ResultCode,
                            Error = ctResponse.Payload.Error.ErrorMessage,
                            RawResponse = result,
                            RawRequest = request,
                            RawRequestDateTime = rqstDtTm,
                            RawResponseDateTime = DateTime.Now
                        };

                        return errorResponse;
                    }
                }

                // A 402 code without an Error block is reported using the transaction's own result
                // code and display message.
                if (ctResponse.Code == "402")
                {
                    TransactionResponse errorResponse = new TransactionResponse()
                    {
                        ErrorCode = ctResponse.Payload.Transaction.ResultCode,
                        Error = ctResponse.Payload.Transaction.DisplayMessage,
                        RawResponse = result,
                        RawRequest = request,
                        RawRequestDateTime = rqstDtTm,
                        RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created)
                    };
                    return errorResponse;
                }

                // Any AVS result code other than X, Y, W, Z or U, including null, leads to a void
                // of the transaction just made. The code is then returned as both ErrorCode and
                // Error.
                if (ctResponse.Payload.Transaction.AvsResultCode != "X" && ctResponse.Payload.Transaction.AvsResultCode != "Y" && ctResponse.Payload.Transaction.AvsResultCode != "W" && ctResponse.Payload.Transaction.AvsResultCode != "Z" && ctResponse.Payload.Transaction.AvsResultCode != "U")
                {
                    string transID = ctResponse.Payload.Transaction.Id;
                    // The void reply is kept in VoidResponse. If the void throws, the outer catch
                    // returns only the exception text, and this AVS error is not reported.
                    TransactionResponse returnValueVoid = PaymentVoid(transID, token);

                    TransactionResponse errorResponse = new TransactionResponse()
                    {
                        ErrorCode = ctResponse.Payload.Transaction.AvsResultCode,
                        Error = ctResponse.Payload.Transaction.AvsResultCode,
                        RawResponse = result,
                        VoidResponse = returnValueVoid.RawResponse,
                        RawRequest = request,
                        RawRequestDateTime = rqstDtTm,
                        RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created)
                    };
                    return errorResponse;

                }
                CTTransaction ct = ctResponse.Payload.Transaction;

                // CardType is normalized by GetCCType. The Id string is parsed into both numeric
                // ids, so a non-numeric Id ends in the outer catch. The Cvv fields reuse the AVS
                // code and Result.
                TransactionResponse returnValue = new TransactionResponse()
                {
                    AuthorizationCode = ct.AuthorizationCode,
                    AuthorizedAmount = Convert.ToDecimal(ct.Amount),
                    AvsResultCode = ct.AvsResultCode,
                    AvsResultText = ct.ResultCode,
                    CardType = GetCCType(ct.CardType),
                    ClientTransactionId = long.Parse(ct.Id),
                    TransactionId = long.Parse(ct.Id),
                    TransactionType = ct.Type,
                    CustomerId = ct.MerchantId,
                    CvvResultCode = ct.AvsResultCode,
                    CvvResultText = ct.Result,
                    ResponseCode = ct.ResultCode,
                    ResponseText = ct.Result,
                    InvoiceNumber = ct.Id,
                    MaskedCardNumber = ct.Card,
                    IssuerTransactionId = ctResponse.ExchangeId,
                    Error = null,
                    RawResponse = result,
                    RawRequest = request,
                    RawRequestDateTime = rqstDtTm,
                    RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created),
                    TokenValue = token
                };
                // A multi-token is reported only when a link with rel "token" exists and has a
                // non-empty Id.
                var mToken = ctResponse.Links.Where(s => s.Rel == "token")?.FirstOrDefault();

                if (mToken != null)
                {
                    if (!string.IsNullOrEmpty(mToken.Id))
                    {
                        returnValue.MultiToken = mToken.Id;
                    }
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                // The error text joins the message, the inner exception if there is one, and the
                // stack trace. Only Error and RawRequest are filled.
                string message = ex.Message;
                if (ex.InnerException != null)
                {
                    message = message + Environment.NewLine + "Inner Exception" + Environment.NewLine + ex.InnerException?.ToString();
                }
                message = message + "Stack Tracee Exception" + Environment.NewLine + ex.StackTrace;

                return new TransactionResponse()
                {
                    Error = message,
                    RawRequest = request
                };
            }
        }

        /// <summary>
        /// Refunds against transactionId, which is sent in the authorization-code field. There is
        /// no try/catch, so network, parse and null errors reach the caller. CardType is returned
        /// as the gateway sends it, without GetCCType.
        /// </summary>
        public TransactionResponse PaymentRefund(decimal amount, string transactionId, string token)
        {
            ClearentRequest clearentRequest = new ClearentRequest()
            {
                authorizationcode = transactionId,
                amount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", amount),
                softwaretype = "Ixbeno-OLO",
                softwaretypeversion = "1.1",
                type = "REFUND"
            };

            var request = JsonConvert.SerializeObject(clearentRequest);
            DateTime rqstDtTm = DateTime.Now;
            var result = Request(token, password, TranType.refund.ToString(), url, request);
            CTResponse ctResponse = JsonConvert.DeserializeObject<CTResponse>(result);
            // ct is read before the error check. It may be null on an error reply, but it is only
            // used after that early return.
            CTTransaction ct = ctResponse.Payload.Transaction;

            if (ctResponse.Payload.Error != null)
            {

                TransactionResponse errorResponse = new TransactionResponse()
                {
                    ErrorCode = ctResponse.Payload.Error.ResultCode,
                    Error = ctResponse.Payload.Error.ErrorMessage,
                    RawResponse = result,
                    RawRequest = request,
                    RawRequestDateTime = rqstDtTm,
                    RawResponseDateTime = DateTime.Now
                };
                return errorResponse;
            }

            TransactionResponse returnValue = new TransactionResponse()
            {
                AuthorizationCode = ct.AuthorizationCode,
                AuthorizedAmount = Convert.ToDecimal(ct.Amount),
                AvsResultCode = ct.AvsResultCode,
                AvsResultText = ct.ResultCode,
                CardType = ct.CardType,
                ClientTransactionId  = long.Parse(ct.Id),
                TransactionId = long.Parse(ct.Id),
                TransactionType = ct.Type,
                CustomerId = ct.MerchantId,
                CvvResultCode = ct.AvsResultCode,
                CvvResultText = ct.Result,
                ResponseCode = ct.ResultCode,
                ResponseText = ct.Result,
                InvoiceNumber = ct.Id,
                MaskedCardNumber = ct.Card,
                IssuerTransactionId = ctResponse.ExchangeId,
                Error = null,
                RawResponse = result,
                RawRequest = request,
                RawRequestDateTime = rqstDtTm,
                RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created)
            };

            return returnValue;
        }

        /// <summary>
        /// Builds the endpoint from the host of url plus a path that depends on tranType. The url1
        /// argument is not read; the url property is used instead.
        /// </summary>
        private string Request(string token, string clearentPrivateKey, string tranType, string url1, string request)
        {
            // These are process-wide ServicePointManager settings, so they affect every later
            // connection in the process, not just this service's.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            url = "https://" + new Uri(url).Host;
            // Voids go to the plain transactions path. Every other type, such as sale, auth or
            // refund, goes under mobile/transactions.
            if (tranType == "void")
            {
                url = url + "/rest/v2/transactions/" + tranType;
            }
            else
            {
                url = url + "/rest/v2/mobile/transactions/" + tranType;
            }

            return SendRequest(token, clearentPrivateKey, url, request);
        }

        /// <summary>
        /// Posts the JSON body to the url property, not to url1. The api-key and mobilejwt headers
        /// authenticate the request.
        /// </summary>
        private string SendRequest(string token, string clearentPrivateKey, string url1, string body)
        {
            var client = new RestClient();
            var request = new RestRequest(new Uri(url), Method.Post);
            request.AddHeader("api-key", clearentPrivateKey);
            request.AddHeader("mobilejwt", token);
            request.AddHeader("accept", "application/json");
            request.AddHeader("content-type", "application/json");
            request.AddBody(body, ContentType.Json);

            // .Result blocks the calling thread until the post completes. Only Content is
            // returned, so the HTTP status is dropped and callers detect failure from the JSON
            // itself.
            var response = client.ExecuteAsync(request).Result;
            return response.Content;
        }

        /// <summary>
        /// Voids a whole transaction by its numeric id. There is no error check, so an error reply
        /// without a transaction makes the ct reads below throw to the caller.
        /// </summary>
        public TransactionResponse PaymentVoid(string transactionId, string token)
        {
            ClearentVoidRequest clearentVoid = new ClearentVoidRequest()
            {
                id = long.Parse(transactionId),
                type = "void"
            };
            var request = JsonConvert.SerializeObject(clearentVoid);
            DateTime rqstDtTm = DateTime.Now;
            var result = Request(token, password, "void", url, request);
            CTResponse ctResponse = JsonConvert.DeserializeObject<CTResponse>(result);
            CTTransaction ct = ctResponse.Payload.Transaction;

            TransactionResponse returnValue = new TransactionResponse()
            {
                AuthorizationCode = ct.AuthorizationCode,
                AuthorizedAmount = Convert.ToDecimal(ct.Amount),
                AvsResultCode = ct.AvsResultCode,
                AvsResultText = ct.ResultCode,
                CardType = ct.CardType,
                ClientTransactionId = long.Parse(ct.Id),
                TransactionId = long.Parse(ct.Id),
                TransactionType = ct.Type,
                CustomerId = ct.MerchantId,
                CvvResultCode = ct.AvsResultCode,
                CvvResultText = ct.Result,
                ResponseCode = ct.ResultCode,
                ResponseText = ct.Result,
                InvoiceNumber = ct.Id,
                MaskedCardNumber = ct.Card,
                IssuerTransactionId = ctResponse.ExchangeId,
                Error = null,
                RawResponse = result,
                RawRequest = request,
                RawRequestDateTime = rqstDtTm,
                RawResponseDateTime = Convert.ToDateTime(ctResponse.Payload.Transaction.Created)
            };

            return returnValue;
        }

        /// <summary>
        /// The gateway has no partial reversal, so this voids the whole transaction and amount is
        /// not sent. Failures come back in Error, as in the Heartland service.
        /// </summary>
        public TransactionResponse PaymentReverse(decimal amount, string tranid, string token = "")
        {
            // Exceptions from parsing, the request or the reply are turned into an Error prefixed
            // with "Reverse: ".
            try
            {
                return PaymentVoid(tranid, token);
            }
            catch (Exception e)
            {
                return new TransactionResponse { Error = "Reverse: " + e.Message };
            }
        }

        /// <summary>
        /// Intentionally empty. This service takes no extra settings.
        /// </summary>
        public void SetAdditionalData(Dictionary<string, string> additionalData)
        {
        }

        /// <summary>
        /// Maps the gateway's upper-case card names to short codes. The match is exact and
        /// case-sensitive, so "Visa" or an unlisted name such as "JCB" returns an empty string.
        /// </summary>
        private string GetCCType(string respcardType)
        {
            string ccType = "";

            switch (respcardType)
            {
                case "AMEX":
                    ccType = "Amex";
                    break;
                case "DINERS CLUB":
                    ccType = "Diner";
                    break;
                case "DISCOVER":
                    ccType = "Disc";
                    break;
                case "MASTERCARD":
                    ccType = "MC";
                    break;
                case "VISA":
                    ccType = "Visa";
                    break;
            }
            return ccType;
        }
    }
    /// <summary>
    /// JSON body for a void. The id is serialized as a number, not a string.
    /// </summary>
    public class ClearentVoidRequest
    {
        public long id { get; set; }
        public string type { get; set; }
    }
    /// <summary>
    /// JSON body shared by auth, sale and refund. Default serializer settings write null properties
    /// too, so unset fields are sent as null.
    /// </summary>
    public class ClearentRequest
    {
        [JsonProperty("authorization-code")]
        public string authorizationcode { get; set; }
        public string type { get; set; }
        public string amount { get; set; }
        [JsonProperty("tip-amount")]
        public string tipamount { get; set; }
        [JsonProperty("service-fee")]
        public string servicefee { get; set; }
        [JsonProperty("software-type")]
        public string softwaretype { get; set; }
        [JsonProperty("software-type-version")]
        public string softwaretypeversion { get; set; }
        /// <summary>
        /// Non-nullable bool, so it is always serialized and is false unless set.
        /// </summary>
        [JsonProperty("create-token")]
        public bool createtoken { get; set; }
        public billing billing { get; set; }
        [JsonProperty("check-field-mid")]
        public bool checkfieldmid { get; set; }
    }

    /// <summary>
    /// One entry of the reply's links list. PaymentAuth reads the Id of the entry whose Rel is
    /// "token" as the multi-token.
    /// </summary>
    public class Link
    {
        [JsonProperty("rel")]
        public string Rel { get; set; }

        [JsonProperty("href")]
        public string Href { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
