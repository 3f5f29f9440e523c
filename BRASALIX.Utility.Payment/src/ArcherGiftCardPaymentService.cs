/*
 * Wraps a JSON-over-HTTPS gift card API behind IGiftCardPaymentService. Each operation copies the
 * service's configured store, terminal, chain and entry mode into a fresh ArcherRequest,
 * serializes it with null fields left out, and POSTs it to url plus an operation path. SendRequest
 * adds Basic credentials and blocks until the body text comes back. TransformResponse then turns
 * the deserialized ArcherResponse into a GiftTransactionResponse and adds the raw request, the raw
 * response and their times. The remaining classes are the JSON shapes, with dotted wire names
 * mapped through JsonProperty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Linq;


namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Holds connection and terminal settings as mutable public properties that every operation
    /// reads at call time. An instance is therefore configured once and reused, and changing a
    /// property between calls changes the next request.
    /// </summary>
    public class ArcherGiftCardPaymentService : IGiftCardPaymentService
    {
        public string url { get; set; }

        public string username { get; set; }

        public string password { get; set; }
        public string store { get; set; }
        public string terminal { get; set; }
        public string terminalorder { get; set; }
        public string terminalversion { get; set; }
        public string chain { get; set; }
        public string domain { get; set; }
        /// <summary>
        /// Entry mode copied into every request's acquired field, and into from.acquired and
        /// to.acquired for transfers; the test routines switch it between "SWIPE" and "MANUAL"
        /// before each call.
        /// </summary>
        public string acquired { get; set; } = "MANUAL";

        /// <summary>
        /// Builds the request, posts it to the "/activate" path and maps the reply, following the
        /// same build, serialize, send, deserialize and transform steps as every other supported
        /// operation.
        /// </summary>
        public GiftTransactionResponse Activate(string giftCardNumber, decimal amount, string secretKey)
        {
            // The amount is sent as whole cents with no decimal separator, e.g. 12.347 becomes
            // 1234.7, which formats as "1235". terminal.order is the terminal value, a dash, then
            // a yyMMdd-hhmmss stamp taken from the local clock with a 12-hour hour, so 15:05:09
            // gives a time part of "030509".
            var requestAR = new ArcherRequest
            {
                domain = domain,
                amount = (amount * 100).ToString("0", CultureInfo.InvariantCulture),
                acquired = acquired,
                currency = "USD",
                store = store,
                sva = giftCardNumber,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain
            };

            // The serialized string is what goes on the wire; TransformResponse serializes the
            // same object again for RawRequest, so both strings match.
            string request = ConvertJSON(requestAR);

            string url1 = url + "/activate";
            // Captured just before the HTTP call, so RawRequestDateTime does not include the time
            // spent building the request.
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            // Deserializing an empty body gives null, and TransformResponse reads statuscode
            // without a null check, so the reply must be a JSON object.
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// NullValueHandling.Ignore and DefaultValueHandling.Ignore both leave out string fields
        /// that are null. Unset fields such as pin or reversal, or a null chain, never appear in
        /// the JSON. Fields with property initializers, such as currency "USD", are still written.
        /// </summary>
        private static string ConvertJSON(ArcherRequest requestAR)
        {
            return JsonConvert.SerializeObject(requestAR,
                        Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                            DefaultValueHandling = DefaultValueHandling.Ignore
                        }
                    );
        }

        /// <summary>
        /// Same request shape as Activate, sent to the "/load" path; the amount is converted to
        /// cents in the same way.
        /// </summary>
        public GiftTransactionResponse Load(string giftCardNumber, decimal amount, string secretKey)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                amount = (amount * 100).ToString("0", CultureInfo.InvariantCulture),
                acquired = acquired,
                currency = "USD",
                store = store,
                sva = giftCardNumber,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/load";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// Posts to the "/redeem" path with the amount in cents. The currency field is fixed at
        /// "USD" here, whatever code the caller passes.
        /// </summary>
        public GiftTransactionResponse Charge(string giftCardNumber, string pin, string secretKey, decimal amount, string currencyCode)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                amount = (amount * 100).ToString("0", CultureInfo.InvariantCulture),
                acquired = acquired,
                currency = "USD",
                store = store,
                sva = giftCardNumber,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion
            };

            // Assigning only when chain is non-null has the same effect on the JSON as assigning
            // it directly, because ConvertJSON drops a null chain anyway.
            if (chain != null)
            {
                requestAR.chain = chain;
            }

            string request = ConvertJSON(requestAR);

            string url1 = url + "/redeem";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// Balance inquiry on "/inquiry" with no amount. Because amount stays null it is left out
        /// of the JSON, while currency still goes out as "USD" from its initializer.
        /// </summary>
        public GiftTransactionResponse GetBalance(string giftCardNumber, string pin, string secretKey)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                acquired = acquired,
                store = store,
                sva = giftCardNumber,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/inquiry";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        public GiftTransactionResponse Reverse(string giftCardNumber, string pin, string secretKey, decimal amount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Posts to "/reverse" and names the earlier transaction in the reversal field as a decimal
        /// string. No card number is sent; the server has to locate the transaction from that id.
        /// </summary>
        public GiftTransactionResponse Reverse(long TransactionId, decimal amount, string secretKey)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                acquired = acquired,
                store = store,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain,
                reversal = TransactionId.ToString()
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/reverse";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// Maps a reply onto GiftTransactionResponse. Result fields are filled only when
        /// status.code is exactly the string "200"; any other code leaves Status, TransactionId and
        /// balances at their defaults but still records the raw request and response.
        /// </summary>
        private static GiftTransactionResponse TransformResponse(ArcherRequest requestAR, string respJson, ArcherResponse archerResponse, DateTime requestDateTime)
        {
            var resp = new GiftTransactionResponse();
            // Before any check, AuthorizationCode holds the request's Unix-seconds id. It stays
            // that way for non-"200" replies and is replaced by the order number on success.
            resp.AuthorizationCode = requestAR.request;
            if (archerResponse.statuscode == "200")
            {
                Balance firstbalance = null;
                Loyalty firstloyalty = null;

                // When sva.detailedBalances is present, both its balances and loyalty lists must
                // be non-null, since FirstOrDefault is called on each. An empty list yields null
                // and the matching amount stays zero.
                if (archerResponse.svadetailedBalances != null)
                {
                    firstbalance = archerResponse.svadetailedBalances.balances.FirstOrDefault();
                    firstloyalty = archerResponse.svadetailedBalances.loyalty.FirstOrDefault();
                }

                // BalanceAmount is set only for a positive first balance, and it is parsed from
                // the formatted string with the current culture rather than taken from the numeric
                // amount field. A zero or negative balance leaves BalanceAmount at its default.
                if (firstbalance != null && firstbalance.amount > 0)
                {
                    resp.BalanceAmount = firstbalance == null ? 0 : Convert.ToDecimal(firstbalance.formatted);
                }
                // TransactionId and AuthorizationCode both get the server's order number, which
                // the tests later parse with long.Parse to void or reverse the transaction.
                resp.TransactionId = archerResponse.order;
                resp.AuthorizationCode = archerResponse.order;
                // ResponseText is assigned twice; the statusname assignment below is the one that
                // remains, and the notes text is kept separately in Notes.
                resp.ResponseText = archerResponse.notes;
                resp.PointsBalanceAmount = firstloyalty == null ? 0 : firstloyalty.amount;
                resp.ResponseCode = archerResponse.statuscode;
                resp.ResponseText = archerResponse.statusname;
                resp.Notes = archerResponse.notes;
                resp.Status = ResponseStatus.Approved;
            }
            // These raw fields are set for every reply, approved or not, so callers can log failed
            // calls too.
            resp.RawRequestDateTime = requestDateTime;
            resp.RawResponse = respJson;
            resp.RawRequest = ConvertJSON(requestAR);
            // Taken after deserialization and mapping, so the response time includes that local
            // work and not only the network reply.
            resp.RawResponseDateTime = DateTime.Now;
            return resp;
        }

        public GiftTransactionResponse Void(string giftCardNumber, string pin, string secretKey, string priorTransactionID)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Posts to "/void" and carries the earlier transaction's id in the order field, unlike
        /// Reverse, which uses the reversal field.
        /// </summary>
        public GiftTransactionResponse Void(long TransactionId, string secretKey)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                acquired = acquired,
                store = store,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain,
                order = TransactionId.ToString()
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/void";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// Posts to "/deactivate" with the card number and no amount, so the amount field is left
        /// out of the JSON.
        /// </summary>
        public GiftTransactionResponse Deactivate(string giftCardNumber, string secretKey)
        {
            var requestAR = new ArcherRequest
            {
                domain = domain,
                acquired = acquired,
                currency = "USD",
                store = store,
                sva = giftCardNumber,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/deactivate";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// Moves value between two cards using the from.* and to.* fields. A plain sva field is not
        /// sent for this call.
        /// </summary>
        public GiftTransactionResponse Transfer(string GiftCardNumber, string ToGiftCardNumber, decimal amount, string secretKey)
        {
            // Sends source and target cards with the same entry mode. A zero amount is left out
            // of the JSON.
            var requestAR = new ArcherRequest
            {
                domain = domain,
                amount = amount == 0 ? null : (amount * 100).ToString("0", CultureInfo.InvariantCulture),
                acquired = acquired,
                store = store,
                fromsva = GiftCardNumber,
                fromacquired = acquired,
                tosva = ToGiftCardNumber,
                toacquired = acquired,
                terminal = "OLO-" + terminal,
                terminalorder = terminal + "-" + DateTime.Now.ToString("yyMMdd-hhmmss"),
                terminalversion = terminalversion,
                chain = chain
            };

            string request = ConvertJSON(requestAR);

            string url1 = url + "/transfer";
            DateTime dtRequest = DateTime.Now;
            var resp = Request(url1, request);
            ArcherResponse ar = JsonConvert.DeserializeObject<ArcherResponse>(resp);
            return TransformResponse(requestAR, resp, ar, dtRequest);
        }

        /// <summary>
        /// The parameterless constructor does nothing. All settings must be assigned through the
        /// properties before the first operation, or url and the credentials stay null.
        /// </summary>
        public ArcherGiftCardPaymentService()
        {
            return;
        }

        /// <summary>
        /// The single point every operation uses to reach the network, forwarding straight to
        /// SendRequest.
        /// </summary>
        private string Request(string url, string request)
        {
            return SendRequest(url, request);
        }

        /// <summary>
        /// Posts the JSON body and returns the response body as text whatever the HTTP status, so
        /// an error page or error JSON reaches JsonConvert unchanged. Network failures surface
        /// through .Result as an AggregateException.
        /// </summary>
        private string SendRequest(string url, string body)
        {
            // These ServicePointManager settings are process-wide. Setting them on every call
            // forces TLS 1.2 for all later connections in the process, not only for this service.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // HTTP Basic authentication: "username:password" is UTF-8 encoded and then Base64
            // encoded into the Authorization header.
            var plainTextBytes = Encoding.UTF8.GetBytes(username + ":" + password);
            var encodedString = Convert.ToBase64String(plainTextBytes);
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // A new handler and client are created for each request; the handler turns on gzip and
            // deflate decoding, so compressed replies come back as plain text.
            var client = new HttpClient(handler);
            var httpRequestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(url),
                Headers =
                    {
        { "Accept", "application/json" },
        { "Authorization", "Basic " + encodedString }
      },
                Content = new StringContent(body, Encoding.GetEncoding("UTF-8"), "application/json" )
            };

            // Blocks the calling thread on both the send and the body read. This runs
            // synchronously, so it can deadlock when called on a thread with a single-threaded
            // synchronization context.
            return client.SendAsync(httpRequestMessage).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A "storenumber" entry replaces terminal, which changes both the "OLO-" terminal value
        /// and the prefix of terminal.order on later requests. A null dictionary throws, and keys
        /// are matched with the dictionary's own comparer.
        /// </summary>
        public void SetAdditionalData(Dictionary<string, string> additionalData)
        {
            if ((additionalData.ContainsKey("storenumber")))
                terminal = additionalData["storenumber"].ToString();
            if ((additionalData.ContainsKey("terminalorder")))
                terminalorder = additionalData["terminalorder"].ToString();
        }

        /// <summary>
        /// Runs a fixed sequence of live calls against the configured endpoint and writes each raw
        /// request and response to Trace. Calls run in order because later steps use earlier
        /// results. Txn 15 voids the order from Txn 14, and Txn 16 voids the order from Txn 13.
        /// </summary>
        public void TestGiftCard()
        {
            var GiftCardNumber = "5022440000068216206";
            var PIN = "<gift-card-pin-1>";
            var GiftCardNumber1 = "5022440000068216214";
            var PIN1 = "<gift-card-pin-2>";
            var GiftCardNumber2 = "5022440000068216222";
            var PIN2 = "<gift-card-pin-3>";

            var svc = this;
            var swiped = "SWIPE";
            var manual = "MANUAL";
            // The entry mode is set through reflection on the public acquired property before each
            // call. The mode string is also passed as the secretKey argument, but only the
            // property changes the request.
            var acquiredProperty = svc.GetType().
                            GetProperty("acquired");
            acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
            var strTest = "";
            try
            {
                strTest += "Date / Time of first transaction: " + DateTime.Now.AddHours(-9).ToString() + Environment.NewLine;
                strTest += "Txn Id 1" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                // Sent in cents, so the amount is sent as "2500".
                var response = svc.Load(GiftCardNumber, 25, swiped);
                strTest += "Order Id - " + response.TransactionId + Environment.NewLine + "Request" + response.RawRequest + Environment.NewLine + "Response" + response.RawResponse + Environment.NewLine;
                strTest += "Txn Id 2" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var response1 = svc.Load(GiftCardNumber, 10, manual);
                strTest += "Order Id - " + response1.TransactionId + Environment.NewLine + "Request" + response1.RawRequest + Environment.NewLine + "Response : " + response1.RawResponse + Environment.NewLine;
                strTest += "Txn Id 3" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var response2 = svc.Charge(GiftCardNumber, PIN, swiped, 5, "USD");
                strTest += "Order Id - " + response2.TransactionId + Environment.NewLine + "Request" + response2.RawRequest + Environment.NewLine + "Response : " + response2.RawResponse + Environment.NewLine;
                strTest += "Txn Id 4" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var response3 = svc.Charge(GiftCardNumber, PIN, manual, 40, "USD");
                strTest += "Order Id - " + response3.TransactionId + Environment.NewLine + "Request" + response3.RawRequest + Environment.NewLine + "Response : " + response3.RawResponse + Environment.NewLine;
                strTest += "Txn Id 5" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var activateSwipe = svc.Activate(GiftCardNumber1, 50, swiped);
                strTest += "Order Id - " + activateSwipe.TransactionId + Environment.NewLine + "Request" + activateSwipe.RawRequest + Environment.NewLine + "Response : " + activateSwipe.RawResponse + Environment.NewLine;
                strTest += "Txn Id 6" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var ActivateManual = svc.Activate(GiftCardNumber1, 50, manual);
                strTest += "Order Id - " + ActivateManual.TransactionId + Environment.NewLine + "Request : " + ActivateManual.RawRequest + Environment.NewLine + "Response : " + ActivateManual.RawResponse + Environment.NewLine;
                strTest += "Txn Id 7" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var Deactivate = svc.Deactivate(GiftCardNumber1, swiped);
                strTest += "Order Id - " + Deactivate.TransactionId + Environment.NewLine + "Request : " + Deactivate.RawRequest + Environment.NewLine + "Response : " + Deactivate.RawResponse + Environment.NewLine;
                strTest += "Txn Id 8" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var Deactivate1 = svc.Deactivate(GiftCardNumber2, manual);
                strTest += "Order Id - " + Deactivate1.TransactionId + Environment.NewLine + "Request : " + Deactivate1.RawRequest + Environment.NewLine + "Response : " + Deactivate1.RawResponse + Environment.NewLine;

                strTest += "Txn Id 9" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var loadSwipe = svc.Load(GiftCardNumber1, 50, swiped);
                strTest += "Order Id - " + loadSwipe.TransactionId + Environment.NewLine + "Request : " + loadSwipe.RawRequest + Environment.NewLine + "Response : " + loadSwipe.RawResponse + Environment.NewLine;

                strTest += "Txn Id 10" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var BalanceSwipe = svc.GetBalance(GiftCardNumber, "", swiped);
                strTest += "Order Id - " + BalanceSwipe.TransactionId + Environment.NewLine + "Request : " + BalanceSwipe.RawRequest + Environment.NewLine + "Response : " + BalanceSwipe.RawResponse + Environment.NewLine;
                strTest += "Txn Id 11" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var BalanceSwipe1 = svc.GetBalance(GiftCardNumber1, "", swiped);
                strTest += "Order Id - " + BalanceSwipe1.TransactionId + Environment.NewLine + "Request : " + BalanceSwipe1.RawRequest + Environment.NewLine + "Response : " + BalanceSwipe1.RawResponse + Environment.NewLine;
                strTest += "Txn Id 12" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var BalanceManual = svc.GetBalance(GiftCardNumber2, "", manual);
                strTest += "Order Id - " + BalanceManual.TransactionId + Environment.NewLine + "Request : " + BalanceManual.RawRequest + Environment.NewLine + "Response : " + BalanceManual.RawResponse + Environment.NewLine;

                strTest += "Txn Id 13" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(manual, acquiredProperty.PropertyType), null);
                var charge1 = svc.Charge(GiftCardNumber1, PIN1, manual, 10, "USD");
                strTest += "Order Id - " + charge1.TransactionId + Environment.NewLine + "Request : " + charge1.RawRequest + Environment.NewLine + "Response : " + charge1.RawResponse + Environment.NewLine;

                strTest += "Txn Id 14" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var loadSwipe2 = svc.Load(GiftCardNumber, 20, swiped);
                strTest += "Order Id - " + loadSwipe2.TransactionId + Environment.NewLine + "Request : " + loadSwipe2.RawRequest + Environment.NewLine + "Response : " + loadSwipe2.RawResponse + Environment.NewLine;

                strTest += "Txn Id 15" + Environment.NewLine;
                // A null TransactionId from an unapproved Load turns into order 0. A non-numeric
                // one makes long.Parse throw, which ends the sequence in the empty catch.
                long OrderId = loadSwipe2.TransactionId == null ? 0 : long.Parse(loadSwipe2.TransactionId);
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var voidSwipe = svc.Void(OrderId, swiped);
                strTest += "Order Id - " + voidSwipe.TransactionId + Environment.NewLine + "Request : " + voidSwipe.RawRequest + Environment.NewLine + "Response : " + voidSwipe.RawResponse + Environment.NewLine;

                strTest += "Txn Id 16" + Environment.NewLine;
                // Reuses the order number from charge1 (Txn 13), so that charge is voided in this
                // step.
                OrderId = charge1.TransactionId == null ? 0 : long.Parse(charge1.TransactionId);
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                var voidSwipe2 = svc.Void(OrderId, swiped);
                strTest += "Order Id - " + voidSwipe2.TransactionId + Environment.NewLine + "Request : " + voidSwipe2.RawRequest + Environment.NewLine + "Response : " + voidSwipe2.RawResponse + Environment.NewLine;

                strTest += "Date / Time of last transaction: " + DateTime.Now.AddHours(-9).ToString() + Environment.NewLine;

                strTest += "Txn Id 17" + Environment.NewLine;
                acquiredProperty.SetValue(svc,
                Convert.ChangeType(swiped, acquiredProperty.PropertyType), null);
                // A zero amount makes Transfer leave amount out of the JSON entirely.
                var TransferSwipe = svc.Transfer(GiftCardNumber1, GiftCardNumber, 0, "");
                strTest += "Order Id - " + TransferSwipe.TransactionId + Environment.NewLine + "Request : " + TransferSwipe.RawRequest + Environment.NewLine + "Response : " + TransferSwipe.RawResponse + Environment.NewLine;
            }
            catch (Exception)
            {
            }
            // Any exception skips the remaining steps, and the lines collected so far are still
            // written here.
            Trace.Write(strTest);
        }

        /// <summary>
        /// Charges a card, then reverses that charge using the returned authorization code,
        /// printing both exchanges to the console.
        /// </summary>
        public void TestGiftCardReverse()
        {
            var GiftCardNumber = "5022440000000000071";
            var PIN = "";

            var svc = this;
            var swiped = "SWIPE";
            var manual = "MANUAL";

            // Sets terminal to "01" through reflection, so requests carry terminal "OLO-01" and a
            // terminal.order starting with "01-".
            svc.GetType().
                            GetProperty("terminal").
                            SetValue(svc,
                            Convert.ChangeType("01", svc.GetType().
                            GetProperty("terminal").
                            PropertyType), null);

            svc.GetType().
                            GetProperty("acquired").
                            SetValue(svc,
                            Convert.ChangeType(manual, svc.GetType().
                            GetProperty("acquired").
                            PropertyType), null);

            var strTest = "";
            try
            {
                strTest += "Date / Time of first transaction: " + DateTime.Now.AddHours(-9).ToString() + Environment.NewLine;

                strTest += "Txn Id 1" + Environment.NewLine;
                svc.GetType().
                            GetProperty("acquired").
                            SetValue(svc,
                            Convert.ChangeType(swiped, svc.GetType().
                            GetProperty("acquired").
                            PropertyType), null);

                // Sent in cents, so the amount is sent as "101".
                var response = svc.Charge(GiftCardNumber, PIN, swiped, Convert.ToDecimal(1.01), "USD");
                strTest += "Order Id - " + response.TransactionId + Environment.NewLine + "Request :" + response.RawRequest + Environment.NewLine + "Response :" + response.RawResponse + Environment.NewLine;

                strTest += "Date / Time of last transaction: " + DateTime.Now.AddHours(-9).ToString() + Environment.NewLine;

                //Reverse the order we just did
                strTest += "Txn Id 2" + Environment.NewLine;
                svc.GetType().
                            GetProperty("acquired").
                            SetValue(svc,
                            Convert.ChangeType(swiped, svc.GetType().
                            GetProperty("acquired").
                            PropertyType), null);

                // If the charge was not approved, AuthorizationCode still holds the request's
                // Unix-seconds id, so this reverses using that number instead of an order. A
                // non-numeric value makes long.Parse throw into the catch.
                var response1 = svc.Reverse(long.Parse(response.AuthorizationCode), 0, swiped);

                strTest += "Order Id - " + response1.TransactionId + Environment.NewLine + "Request " + response1.RawRequest + Environment.NewLine + "Response" + response1.RawResponse + Environment.NewLine;
            }
            catch (Exception)
            {
            }
            Console.WriteLine(strTest);
        }
    }

    /// <summary>
    /// Outgoing JSON body. Every field is a string, so amounts and ids travel as digit strings, and
    /// the JsonProperty names supply the dotted keys the server expects.
    /// </summary>
    public class ArcherRequest
    {
        public string domain { get; set; }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, computed once when the object is constructed
        /// and cast to Int32. It fills the JSON request field and is the fallback
        /// AuthorizationCode.
        /// </summary>
        public string request { get; set; } = Convert.ToString((Int32)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

        /// <summary>
        /// The "Olo" initializer is overwritten by every operation in ArcherGiftCardPaymentService,
        /// which sets terminal to "OLO-" plus the configured terminal.
        /// </summary>
        public string terminal { get; set; } = "Olo";

        public string store { get; set; }

        /// <summary>
        /// Serialized as "terminal.order"; the C# name drops the dot because identifiers cannot
        /// contain one.
        /// </summary>
        [JsonProperty("terminal.order")]

        public string terminalorder { get; set; }


        [JsonProperty("terminal.version")]

        public string terminalversion { get; set; }
        public string sva { get; set; }

        public string pin { get; set; }
        public string acquired { get; set; }


        /// <summary>
        /// The from.* and to.* fields are set only by Transfer; they stay null, and so are left
        /// out, for every other operation.
        /// </summary>
        [JsonProperty("from.sva")]

        public string fromsva { get; set; }


        [JsonProperty("from.pin")]

        public string frompin { get; set; }


        [JsonProperty("from.acquired")]

        public string fromacquired { get; set; }


        [JsonProperty("to.sva")]

        public string tosva { get; set; }


        [JsonProperty("to.pin")]

        public string topin { get; set; }


        [JsonProperty("to.acquired")]

        public string toacquired { get; set; }


        public string amount { get; set; }

        public string chain { get; set; }

        public string order { get; set; }

        public string reversal { get; set; }
        /// <summary>
        /// The initializer means currency is sent as "USD" even by operations that never set it,
        /// because ConvertJSON leaves out only null values.
        /// </summary>
        public string currency { get; set; } = "USD";
    }

    /// <summary>
    /// One entry of sva.detailedBalances.balances. TransformResponse checks amount to decide
    /// whether to report a balance and parses formatted for the value it returns.
    /// </summary>
    public class Balance
    {
        [JsonProperty("currency")]
        public string currency { get; set; }

        [JsonProperty("amount")]
        public decimal amount { get; set; }

        [JsonProperty("formatted")]
        public string formatted { get; set; }

        [JsonProperty("expirations")]
        public List<object> expirations { get; set; }
    }

    /// <summary>
    /// A discount entry; its redemption window keys deserialize into DateTime values, and a value
    /// that does not parse as a date makes deserialization throw.
    /// </summary>
    public class Discount
    {
        [JsonProperty("currency")]
        public string currency { get; set; }

        [JsonProperty("status")]
        public string status { get; set; }

        [JsonProperty("description")]
        public string description { get; set; }

        [JsonProperty("tokenId")]
        public string tokenId { get; set; }

        [JsonProperty("redemption.start")]
        public DateTime redemptionstart { get; set; }

        [JsonProperty("redemption.end")]
        public DateTime redemptionend { get; set; }

    }

    /// <summary>
    /// One loyalty entry; its integer amount becomes PointsBalanceAmount when it is first in the
    /// list.
    /// </summary>
    public class Loyalty
    {
        [JsonProperty("currency")]
        public string currency { get; set; }

        [JsonProperty("amount")]
        public int amount { get; set; }

        [JsonProperty("formatted")]
        public string formatted { get; set; }

        [JsonProperty("threshold")]
        public int threshold { get; set; }

        [JsonProperty("expirations")]
        public List<object> expirations { get; set; }
    }

    /// <summary>
    /// Reply body for every operation. Only statuscode, statusname, notes, order and
    /// svadetailedBalances are read by TransformResponse, and sva.balances is kept as a raw string.
    /// </summary>
    public class ArcherResponse
    {
        [JsonProperty("sva.detailedBalances")]
        public SvaDetailedBalances svadetailedBalances { get; set; }

        [JsonProperty("user.custom")]
        public List<object> usercustom { get; set; }

        [JsonProperty("notes")]
        public string notes { get; set; }

        [JsonProperty("order")]
        public string order { get; set; }

        [JsonProperty("rewards")]
        public string rewards { get; set; }

        /// <summary>
        /// Compared as the string "200", so the server must send it in a form Json.NET turns into
        /// exactly that string for a reply to count as approved.
        /// </summary>
        [JsonProperty("status.code")]
        public string statuscode { get; set; }

        [JsonProperty("status.description")]
        public string statusdescription { get; set; }

        [JsonProperty("status.name")]
        public string statusname { get; set; }

        [JsonProperty("sva")]
        public string sva { get; set; }

        [JsonProperty("sva.balances")]
        public string svabalances { get; set; }

        [JsonProperty("sva.registered")]
        public string svaregistered { get; set; }

        [JsonProperty("sva.status")]
        public string svastatus { get; set; }
    }

    /// <summary>
    /// Container for the balance, loyalty and discount lists under sva.detailedBalances;
    /// TransformResponse expects balances and loyalty to be present whenever this object is.
    /// </summary>
    public class SvaDetailedBalances
    {
        [JsonProperty("balances")]
        public List<Balance> balances { get; set; }

        [JsonProperty("loyalty")]
        public List<Loyalty> loyalty { get; set; }

        [JsonProperty("discounts")]
        public List<Discount> discounts { get; set; }
    }

    /// <summary>
    /// The status and user.custom fields of ArcherResponse alone, with the same JSON names, for
    /// bodies that carry only a status.
    /// </summary>
    public class ArcherError
    {
        [JsonProperty("user.custom")]
        public List<object> usercustom { get; set; }

        [JsonProperty("status.code")]
        public string statuscode { get; set; }

        [JsonProperty("status.description")]
        public string statusdescription { get; set; }

        [JsonProperty("status.name")]
        public string statusname { get; set; }
    }
}
