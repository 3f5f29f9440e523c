/*
 * Builds XML requests for a card processor from the values set on its properties, posts them over
 * HTTPS, and reads back either a hosted-payment page link or the processor's message. It also
 * turns a finished hosted payment into stored XML records. A caller fills the credential,
 * application, terminal and transaction properties, then calls one of three builders: a plain
 * setup, a setup with billing address, or a card reversal. The resulting XDocument goes to
 * SendRequest, which posts it through the nested HttpSender to ExpressXMLEndpoint. The builders
 * only read properties, so one configured instance can produce several documents.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Net;
using System.IO;
using Web.Utility;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Holds every value the builders need as public settable properties, with no validation. Each
    /// builder reads the properties when it is called, so a property changed afterwards does not
    /// alter a document already built.
    /// </summary>
    public class HostedPaymentConnect : IHostedPaymentConnect
    {
        /// <summary>
        /// AccountID, AccountToken and AcceptorID are copied into the Credentials block by all
        /// three builders.
        /// </summary>
        public string AccountID { get; set; }

        public string AccountToken { get; set; }

        public string AcceptorID { get; set; }

        public string ApplicationID { get; set; }

        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Written to the ApplicationName element, not to an element named after the property.
        /// </summary>
        public string HostedApplicationName { get; set; }

        public string TerminalID { get; set; }

        /// <summary>
        /// The int codes are written into the Terminal block as their decimal text, so 5 becomes
        /// the element text "5". An unset code is sent as 0 and never omitted.
        /// </summary>
        public int CardholderPresentCode { get; set; }

        public int CardInputCode { get; set; }

        public int TerminalCapabilityCode { get; set; }

        public int TerminalEnvironmentCode { get; set; }

        public int TerminalType { get; set; }

        public int CardPresentCode { get; set; }

        public int MotoECICode { get; set; }

        public int CVVPresenceCode { get; set; }

        /// <summary>
        /// Sent verbatim as text, so the caller chooses its format, for example "10.00". All three
        /// builders include it.
        /// </summary>
        public string TransactionAmount { get; set; }

        public string TransactionSetupMethod { get; set; }

        /// <summary>
        /// Embedded, AutoReturn, ReturnURL and CustomCss go only into the inner TransactionSetup
        /// block, which the reversal document lacks.
        /// </summary>
        public string Embedded { get; set; }

        public string AutoReturn { get; set; }

        public string ReturnURL { get; set; }

        public string CustomCss { get; set; }

        /// <summary>
        /// Target address for SendRequest; the builders never read it.
        /// </summary>
        public string ExpressXMLEndpoint { get; set; }

        #region AVS
        /// <summary>
        /// Goes into the Transaction block of the address and reversal documents as an int, so an
        /// unset value is sent as 0.
        /// </summary>
        public int MarketCode { get; set; }

        public string TicketNumber { get; set; }

        /// <summary>
        /// Written as the BillingAddress1 element of the Address block, which only LoadAVSSettings
        /// builds.
        /// </summary>
        public string BillingAddress { get; set; }

        public string BillingZipcode { get; set; }
        #endregion

        #region BIN QUERY
        public string BillingCity { get; set; }

        public string BillingState { get; set; }

        public string CardNumber { get; set; }

        public string ExpirationMonth { get; set; }

        public string ExpirationYear { get; set; }
        #endregion


        #region REVERSAL
        /// <summary>
        /// ReversalType, TransactionID, TotalAuthorizedAmount and PartialApprovedFlag are read only
        /// by LoadTransactionReversalSettings.
        /// </summary>
        public string ReversalType { get; set; }

        public string TransactionID { get; set; }

        public string TotalAuthorizedAmount { get; set; }

        public string PartialApprovedFlag { get; set; }

        /// <summary>
        /// ReferenceNumber goes into both the address and reversal documents.
        /// DuplicateCheckDisableFlag goes only into the address one.
        /// </summary>
        public string ReferenceNumber { get; set; }

        public string DuplicateCheckDisableFlag { get; set; }
        #endregion

        #region HostedSettings
        /// <summary>
        /// Builds the basic setup request. The root TransactionSetup holds Credentials,
        /// Application, Terminal, a Transaction block with only the amount, and an inner
        /// TransactionSetup block with page options. A property left null still yields its element,
        /// empty, because XElement ignores null content rather than dropping the element, so a null
        /// CustomCss is sent as an empty CustomCss tag.
        /// </summary>
        public XDocument LoadSettings()
        {
            // Every element in all three builders is qualified with this same namespace, which
            // SendRequest also uses to find elements in the reply.
            XNamespace nameSpace = "https://transaction.elementexpress.com";
            XDocument xmlDoc = new XDocument(
               new XElement(nameSpace + "TransactionSetup",
                new XElement(nameSpace + "Credentials",
                    new XElement(nameSpace + "AccountID", this.AccountID),
                    new XElement(nameSpace + "AccountToken", this.AccountToken),
                    new XElement(nameSpace + "AcceptorID", this.AcceptorID)
                    ),
                new XElement(nameSpace + "Application",
                    new XElement(nameSpace + "ApplicationID", this.ApplicationID),
                    new XElement(nameSpace + "ApplicationVersion", this.ApplicationVersion),
                    new XElement(nameSpace + "ApplicationName", this.HostedApplicationName)
                    ),
                new XElement(nameSpace + "Terminal",
                   new XElement(nameSpace + "TerminalID", this.TerminalID),
                   new XElement(nameSpace + "CardholderPresentCode", this.CardholderPresentCode),
                   new XElement(nameSpace + "CardInputCode", this.CardInputCode),
                   new XElement(nameSpace + "TerminalCapabilityCode", this.TerminalCapabilityCode),
                   new XElement(nameSpace + "TerminalEnvironmentCode", this.TerminalEnvironmentCode),
                   new XElement(nameSpace + "CardPresentCode", this.CardPresentCode),
                   new XElement(nameSpace + "MotoECICode", this.MotoECICode),
                   new XElement(nameSpace + "CVVPresenceCode", this.CVVPresenceCode),
                   new XElement(nameSpace + "TerminalType", this.TerminalType)
                   ),
                new XElement(nameSpace + "Transaction",
                   new XElement(nameSpace + "TransactionAmount", this.TransactionAmount)
                   ),
                new XElement(nameSpace + "TransactionSetup",
                   new XElement(nameSpace + "TransactionSetupMethod", this.TransactionSetupMethod),
                   new XElement(nameSpace + "Embedded", this.Embedded),
                   new XElement(nameSpace + "AutoReturn", this.AutoReturn),
                   new XElement(nameSpace + "ReturnURL", this.ReturnURL),
                   new XElement(nameSpace + "CustomCss", this.CustomCss)
                   )
               )
            );
            return xmlDoc;
        }

        /// <summary>
        /// Produces the same document as LoadSettings plus an Address block placed between Terminal
        /// and Transaction. Its Transaction block also carries TicketNumber, MarketCode,
        /// DuplicateCheckDisableFlag and ReferenceNumber. As in the other builders, null properties
        /// give empty elements.
        /// </summary>
        public XDocument LoadAVSSettings()
        {
            XNamespace nameSpace = "https://transaction.elementexpress.com";
            XDocument xmlDoc = new XDocument(
               new XElement(nameSpace + "TransactionSetup",
                new XElement(nameSpace + "Credentials",
                    new XElement(nameSpace + "AccountID", this.AccountID),
                    new XElement(nameSpace + "AccountToken", this.AccountToken),
                    new XElement(nameSpace + "AcceptorID", this.AcceptorID)
                    ),
                new XElement(nameSpace + "Application",
                    new XElement(nameSpace + "ApplicationID", this.ApplicationID),
                    new XElement(nameSpace + "ApplicationVersion", this.ApplicationVersion),
                    new XElement(nameSpace + "ApplicationName", this.HostedApplicationName)
                    ),
                new XElement(nameSpace + "Terminal",
                   new XElement(nameSpace + "TerminalID", this.TerminalID),
                   new XElement(nameSpace + "CardholderPresentCode", this.CardholderPresentCode),
                   new XElement(nameSpace + "CardInputCode", this.CardInputCode),
                   new XElement(nameSpace + "TerminalCapabilityCode", this.TerminalCapabilityCode),
                   new XElement(nameSpace + "TerminalEnvironmentCode", this.TerminalEnvironmentCode),
                   new XElement(nameSpace + "CardPresentCode", this.CardPresentCode),
                   new XElement(nameSpace + "MotoECICode", this.MotoECICode),
                   new XElement(nameSpace + "CVVPresenceCode", this.CVVPresenceCode),
                   new XElement(nameSpace + "TerminalType", this.TerminalType)
                   ),
                new XElement(nameSpace + "Address",
                   new XElement(nameSpace + "BillingAddress1", this.BillingAddress),
                   new XElement(nameSpace + "BillingZipcode", this.BillingZipcode)
                   ),
                new XElement(nameSpace + "Transaction",
                   new XElement(nameSpace + "TransactionAmount", this.TransactionAmount),
                   new XElement(nameSpace + "TicketNumber", this.TicketNumber),
                   new XElement(nameSpace + "MarketCode", this.MarketCode),
                   new XElement(nameSpace + "DuplicateCheckDisableFlag", this.DuplicateCheckDisableFlag),
                   new XElement(nameSpace + "ReferenceNumber", this.ReferenceNumber)
                   ),
                new XElement(nameSpace + "TransactionSetup",
                   new XElement(nameSpace + "TransactionSetupMethod", this.TransactionSetupMethod),
                   new XElement(nameSpace + "Embedded", this.Embedded),
                   new XElement(nameSpace + "AutoReturn", this.AutoReturn),
                   new XElement(nameSpace + "ReturnURL", this.ReturnURL),
                   new XElement(nameSpace + "CustomCss", this.CustomCss)
                   )
               )
            );
            return xmlDoc;
        }

        #endregion

        #region HostedTransactionReversal
        /// <summary>
        /// Builds a CreditCardReversal request instead of a page setup. It has no inner
        /// TransactionSetup block, and Transaction comes before Terminal. The Transaction block
        /// names the earlier transaction by TransactionID, alongside the reversal type and both the
        /// total authorised and the current amounts.
        /// </summary>
        public XDocument LoadTransactionReversalSettings()
        {
            XNamespace nameSpace = "https://transaction.elementexpress.com";
            XDocument xmlDoc = new XDocument(
                new XElement(nameSpace + "CreditCardReversal",
                    new XElement(nameSpace + "Credentials",
                        new XElement(nameSpace + "AccountID", this.AccountID),
                        new XElement(nameSpace + "AccountToken", this.AccountToken),
                        new XElement(nameSpace + "AcceptorID", this.AcceptorID)
                        ),
                    new XElement(nameSpace + "Application",
                        new XElement(nameSpace + "ApplicationID", this.ApplicationID),
                        new XElement(nameSpace + "ApplicationVersion", this.ApplicationVersion),
                        new XElement(nameSpace + "ApplicationName", this.HostedApplicationName)
                        ),
                    new XElement(nameSpace + "Transaction",
                       new XElement(nameSpace + "TransactionID", this.TransactionID),
                       new XElement(nameSpace + "ReversalType", this.ReversalType),
                       new XElement(nameSpace + "TotalAuthorizedAmount", this.TotalAuthorizedAmount),
                       new XElement(nameSpace + "TransactionAmount", this.TransactionAmount),
                       new XElement(nameSpace + "MarketCode", this.MarketCode),
                       new XElement(nameSpace + "ReferenceNumber", this.ReferenceNumber),
                       new XElement(nameSpace + "TicketNumber", this.TicketNumber),
                       new XElement(nameSpace + "PartialApprovedFlag", this.PartialApprovedFlag)
                       ),
                     new XElement(nameSpace + "Terminal",
                       new XElement(nameSpace + "TerminalID", this.TerminalID),
                        new XElement(nameSpace + "CVVPresenceCode", this.CVVPresenceCode),
                       new XElement(nameSpace + "CardPresentCode", this.CardPresentCode),
                       new XElement(nameSpace + "CardholderPresentCode", this.CardholderPresentCode),
                       new XElement(nameSpace + "CardInputCode", this.CardInputCode),
                       new XElement(nameSpace + "TerminalCapabilityCode", this.TerminalCapabilityCode),
                       new XElement(nameSpace + "TerminalEnvironmentCode", this.TerminalEnvironmentCode),
                       new XElement(nameSpace + "MotoECICode", this.MotoECICode),
                       new XElement(nameSpace + "TerminalType", this.TerminalType)
                       )
                   )
               );
            return xmlDoc;
        }
        #endregion

        /// <summary>
        /// Posts a built document and reduces the reply to one string. If
        /// Response/Transaction/TransactionSetupID exists, the result is a hosted-page link;
        /// otherwise it is the text of Response/ExpressResponseMessage. Any failure is caught and
        /// its message returned: an HTTP error status, a reply that is not XML, or a missing
        /// element dereferenced as null. The caller can only tell a link from an error by the
        /// string's content.
        /// </summary>
        public string SendRequest(XDocument doc, bool isMobile)
        {
            string output = "";
            try
            {
                // Passing an empty action makes Send leave out the SOAPAction header.
                string result = new HttpSender().Send(doc.ToString(), this.ExpressXMLEndpoint, string.Empty);

                XDocument xmlDoc = XDocument.Parse(result);
                XNamespace nameSpace = "https://transaction.elementexpress.com";
                // These are chained Element calls: if Response or Transaction is missing, the next
                // call runs on null and throws into the catch below.
                XElement transactionSetupID = xmlDoc.Root.Element(nameSpace + "Response").Element(nameSpace + "Transaction").Element(nameSpace + "TransactionSetupID");
                if (transactionSetupID != null)
                {
                    string value = transactionSetupID.Value;
                    // The setup ID is appended as the TransactionSetupID query value of a fixed
                    // hosted mobile page address, the same for every call.
                    output = "https://certtransaction.hostedpayments.com/mobile/?TransactionSetupID=" + value;
                }
                else
                {
                    // Reached for replies without a setup ID, such as a reversal reply or an
                    // error. If this element is missing too, the code throws and returns the
                    // exception message instead.
                    XElement ExpressResponseMessage = xmlDoc.Root.Element(nameSpace + "Response").Element(nameSpace + "ExpressResponseMessage");
                    output = ExpressResponseMessage.Value;
                }
            }
            catch (Exception ex)
            {
                output = ex.Message;
            }
            return output;
        }

        /// <summary>
        /// Flattens a completed hosted payment into two XML strings without sending anything.
        /// TranInfo keeps TransactionID as AcqRefData, ApprovalNumber as AuthCode and
        /// ValidationCode as ProcessData, the same three fields Mercury stores in TranInfo. TranLog
        /// copies each listed response field one to one. Exceptions raised while building or
        /// serialising reach the caller.
        /// </summary>
        public HostedPaymentTransactionResponse HostedPaymentTransactionResponse(HostedPaymentResponse response)
        {
            HostedPaymentTransactionResponse result = new HostedPaymentTransactionResponse();
            try
            {
                TranInfo tranInfo = new TranInfo
                {
                    AcqRefData = response.TransactionID,
                    AuthCode = response.ApprovalNumber,
                    ProcessData = response.ValidationCode,
                };
                result.TranInfo = SerializerHelper.ToXml(tranInfo);

                TranLog tranLog = new TranLog
                {
                    HostedPaymentStatus = response.HostedPaymentStatus,
                    TransactionSetupID = response.TransactionSetupID,
                    TransactionID = response.TransactionID,
                    ExpressResponseCode = response.ExpressResponseCode,
                    ExpressResponseMessage = response.ExpressResponseMessage,
                    AVSResponseCode = response.AVSResponseCode,
                    CVVResponseCode = response.CVVResponseCode,
                    ApprovalNumber = response.ApprovalNumber,
                    LastFour = response.LastFour,
                    ValidationCode = response.ValidationCode,
                    CardLogo = response.CardLogo,
                    ApprovedAmount = response.ApprovedAmount,
                    ServicesID = response.ServicesID,
                    PaymentAccountID = response.PaymentAccountID,
                    CommercialCard = response.CommercialCard,
                    ResponseCode = response.ResponseCode,
                    TipAmount = response.TipAmount
                };
                result.TranLog = SerializerHelper.ToXml(tranLog);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Small blocking HTTP POST helper used by SendRequest.
        /// </summary>
        public class HttpSender
        {
            // post a message to the given url 
            public string Send(string data, string url, string action)
            {
                string responseStr = string.Empty;

                // ASCII encoding replaces any non-ASCII character with a question mark, so an
                // accented letter reaches the server as "?".
                byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                // Only a non-empty action adds the SOAPAction header.
                if (!string.IsNullOrEmpty(action))
                {
                    webRequest.Headers.Add("SOAPAction", action);
                }
                webRequest.ContentType = "text/xml;charset=\"utf-8\"";
                webRequest.Accept = "text/xml";
                webRequest.Method = "POST";
                // With ASCII each character is one byte, so the string length equals
                // buffer.Length.
                webRequest.ContentLength = data.Length;
                // This sets the process-wide protocol list, which affects every later HTTPS
                // request in the application. It is set before GetRequestStream opens the
                // connection.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                }

                // Begin followed by an immediate WaitOne blocks the calling thread until the reply
                // arrives, just like a plain GetResponse.
                IAsyncResult asyncResult = webRequest.BeginGetResponse(null, null);
                asyncResult.AsyncWaitHandle.WaitOne();
                // EndGetResponse throws a WebException on an HTTP error status; SendRequest turns
                // that into its returned message.
                using (var output = webRequest.EndGetResponse(asyncResult))
                using (var reader = new StreamReader(output.GetResponseStream()))
                {
                    responseStr = reader.ReadToEnd();
                }
                return responseStr;

            }
        }
    }
}
