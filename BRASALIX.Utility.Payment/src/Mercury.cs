/*
 * Sends credit and gift card transactions through the DSICLIENTXLib client and turns each reply
 * into a CreditCardResponse or GiftCardResponse. Each public method fills a Transaction with IDs,
 * a TransType and a TransCode, then calls SendRequest. SendRequest serialises it inside a TStream
 * and falls back once to SecondaryServiceURL on an exception. The reply is read as an RStream, and
 * any CmdStatus other than approved becomes Error. Three app settings, read once per process,
 * switch IDs and addresses to test values.
 */
using Web.Utility;
using System;
using System.Configuration;
using System.Timers;
using System.Xml.Serialization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Connects to DSI (Data Systems International) and sends transactions.
    /// Has several constants for setting static variables for use in this class.
    /// </summary>
    public class Mercury : ICreditCardService, IGiftCardService
    {
        /// <summary>
        /// Replaces MerchantId, together with the operator "test", whenever a test switch is on.
        /// </summary>
        private const string TestingMerchantId = "TEST_MERCHANT_ID";
        /// <summary>
        /// Fixed addresses used when MercuryTesting is on; the GC pair applies when TranType is
        /// GiftPrepaid.
        /// </summary>
        private const string TestingPrimaryServiceURL = "63.111.78.9";
        private const string TestingSecondaryServiceURL = "63.111.78.9";
        private const string GCTestingPrimaryServiceURL = "63.111.78.6";
        private const string GCTestingSecondaryServiceURL = "63.111.78.6";
        /// <summary>
        /// These test switches are set only by the static constructor.
        /// </summary>
        private static bool MercuryTesting;
        private static bool MercuryUseTestMID;
        private static bool LorsavoMIDTest;

        /// <summary>
        /// Runs once before first use. Each switch is true only for the exact string "true", so
        /// "True" or a missing key leaves it false, and later config edits are not seen by this
        /// class.
        /// </summary>
        static Mercury()
        {
            MercuryTesting = ConfigurationManager.AppSettings["MercuryTesting"] == "true";
            MercuryUseTestMID = ConfigurationManager.AppSettings["MercuryUseTestMID"] == "true";
            LorsavoMIDTest = ConfigurationManager.AppSettings["LorsavoMIDTest"] == "true";
        }

        #region CreditCardService Members
        /// <summary>
        /// Live-mode addresses. A failure against PrimaryServiceURL retries once on
        /// SecondaryServiceURL, but only when the two differ.
        /// </summary>
        public string PrimaryServiceURL { get; set; }

        public string SecondaryServiceURL { get; set; }

        /// <summary>
        /// Sent as the MerchantID of every transaction unless a test switch replaces it.
        /// </summary>
        public string MerchantId { get; set; }

        public string MerchantKey { get; set; }

        public string UserId { get; set; }

        /// <summary>
        /// Decides the sending path in SendRequest: only a null Password sends through the client.
        /// </summary>
        public string Password { get; set; }

        public string OperatorId { get; set; }

        /// <summary>
        /// Runs a credit pre-authorisation. When the processor approves but the CVV or address
        /// check fails, the hold is voided at once and the result carries an Error and no TranInfo;
        /// a void the processor rejects is written to the trace with its record number.
        /// Callers must treat a non-null Error as a decline even after an approval.
        /// </summary>
        public CreditCardResponse CreditCardPreAuth(string invoiceNo, string acctNo, string ccv, string expDate, decimal amount, string zip, string address, bool checkStore = false)
        {
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            // Pre-auth switches to the test IDs on either switch; every other method checks
            // MercuryUseTestMID only.
            if (MercuryUseTestMID || MercuryTesting)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            // LorsavoMIDTest puts the real merchant ID back but keeps the test operator ID when a
            // test switch is also on.
            if (LorsavoMIDTest) {
                transaction.MerchantID = MerchantId;
            }
            transaction.TranType = TransType.Credit;
            transaction.TranCode = TransCode.PreAuth;
            transaction.Frequency = "OneTime";
            // Requests a record number, which is copied to result.RecordNo on success and used
            // later to void by record number.
            transaction.RecordNo = "RecordNumberRequested";
            transaction.InvoiceNo = invoiceNo;
            transaction.RefNo = "123456789";
            // CVVData is set only for a non-empty ccv. AVS is set only when zip is given, so an
            // address without a zip is never sent.
            if (!string.IsNullOrEmpty(ccv))
            {
                transaction.CVVData = ccv;
            }
            if (!string.IsNullOrEmpty(zip))
            {
                transaction.AVS = new AVS { Zip = zip, Address = address };
            }

            transaction.Memo = "PTPOS Version 10.10.01.26";
            // The ccv is also placed in SequenceNo.
            transaction.Account = new Account { AcctNo = acctNo, SequenceNo = ccv, ExpDate = expDate };
            // Both amounts carry the same value. Amount's ShouldSerialize methods emit only
            // non-null members, so Gratuity and Balance are left out.
            transaction.Amount = new Amount { Authorize = amount, Purchase = amount };
            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            CreditCardResponse result = new CreditCardResponse();
            // Only an approved command reaches the card checks; any other status copies the
            // processor's text into Error.
            if (response.CmdResponse.CmdStatus == CmdResponse.StatusApproved)
            {
                // With checkStore, the CVV check runs first and returns at once, so a card failing
                // both checks reports the CVV failure. Without it, the address results win:
                // AVSResult "N" with CVVResult "N" gives DECLINE-ZIP FAIL.
                if (checkStore)
                {
                    // A missing CVV result counts as a failure, just like "N" and "P".
                    if (string.IsNullOrEmpty(response.TranResponse.CVVResult) || response.TranResponse.CVVResult.Equals("N") || response.TranResponse.CVVResult.Equals("P"))
                    {
                        result.Error = "DECLINE-CV2 FAIL";
                        // Voids the hold using this approval's record number and its TranInfo
                        // fields. The decline is returned whether or not the void succeeds.
                        CreditCardResponse resultReverse = this.CreditCardPreAuthReverse(transaction.InvoiceNo,
                        amount,
                        response.TranResponse.RecordNo,
                        SerializerHelper.ToXml(new TranInfo
                        {
                            AcqRefData = response.TranResponse.AcqRefData,
                            AuthCode = response.TranResponse.AuthCode,
                            ProcessData = response.TranResponse.ProcessData,
                        }));
                        if (resultReverse.Error != null)
                            System.Diagnostics.Trace.TraceError("CreditCardPreAuthReverse Failed: " + resultReverse.Error + ", InvoiceNo: " + transaction.InvoiceNo + ", RecordNo: " + response.TranResponse.RecordNo);
                        return result;
                    }
                }

                // This check needs both a sent address and AVS result "Z". With no address, a "Z"
                // result falls through to the next checks.
                if (!string.IsNullOrEmpty(address) && response.TranResponse.AVSResult != null && response.TranResponse.AVSResult.Equals("Z"))
                {
                    result.Error = "DECLINE-ADDRESS FAIL";
                    CreditCardResponse resultReverse = this.CreditCardPreAuthReverse(transaction.InvoiceNo,
                        amount,
                        response.TranResponse.RecordNo,
                        SerializerHelper.ToXml(new TranInfo
                        {
                            AcqRefData = response.TranResponse.AcqRefData,
                            AuthCode = response.TranResponse.AuthCode,
                            ProcessData = response.TranResponse.ProcessData,
                        }));
                    if (resultReverse.Error != null)
                        System.Diagnostics.Trace.TraceError("CreditCardPreAuthReverse Failed: " + resultReverse.Error + ", InvoiceNo: " + transaction.InvoiceNo + ", RecordNo: " + response.TranResponse.RecordNo);
                    return result;
                }

                // AVS result "N" or "R" declines even when only the zip was sent. This branch and
                // the CVV branch below reach the common return with Error set and no TranInfo.
                if (response.TranResponse.AVSResult != null && (response.TranResponse.AVSResult.Equals("N") || response.TranResponse.AVSResult.Equals("R")))
                {
                    result.Error = "DECLINE-ZIP FAIL";
                    CreditCardResponse resultReverse = this.CreditCardPreAuthReverse(transaction.InvoiceNo,
                    amount,
                    response.TranResponse.RecordNo,
                    SerializerHelper.ToXml(new TranInfo
                    {
                        AcqRefData = response.TranResponse.AcqRefData,
                        AuthCode = response.TranResponse.AuthCode,
                        ProcessData = response.TranResponse.ProcessData,
                    }));
                    if (resultReverse.Error != null)
                        System.Diagnostics.Trace.TraceError("CreditCardPreAuthReverse Failed: " + resultReverse.Error + ", InvoiceNo: " + transaction.InvoiceNo + ", RecordNo: " + response.TranResponse.RecordNo);
                }
                else if (string.IsNullOrEmpty(response.TranResponse.CVVResult) || response.TranResponse.CVVResult.Equals("N") || response.TranResponse.CVVResult.Equals("P"))
                {
                    // Reached only when AVS passed. Any approval whose CVVResult is empty is
                    // declined here, including one sent without CVV data.
                    result.Error = "DECLINE-CV2 FAIL";
                    CreditCardResponse resultReverse = this.CreditCardPreAuthReverse(transaction.InvoiceNo,
                    amount,
                    response.TranResponse.RecordNo,
                    SerializerHelper.ToXml(new TranInfo
                    {
                        AcqRefData = response.TranResponse.AcqRefData,
                        AuthCode = response.TranResponse.AuthCode,
                        ProcessData = response.TranResponse.ProcessData,
                    }));
                    if (resultReverse.Error != null)
                        System.Diagnostics.Trace.TraceError("CreditCardPreAuthReverse Failed: " + resultReverse.Error + ", InvoiceNo: " + transaction.InvoiceNo + ", RecordNo: " + response.TranResponse.RecordNo);
                }
                else
                {
                    // On success, the raw reply and a TranInfo XML holding AcqRefData, AuthCode
                    // and ProcessData are kept. Callers pass that TranInfo back as
                    // addtionalRecordData for voids.
                    result.ResponseXml = responseXml;
                    result.TranInfo = SerializerHelper.ToXml(new TranInfo
                      {
                          AcqRefData = response.TranResponse.AcqRefData,
                          AuthCode = response.TranResponse.AuthCode,
                          ProcessData = response.TranResponse.ProcessData,
                      });
                    // ToUpper makes the mapping case-insensitive: "m/c" gives MasterCard and
                    // "DCVR" gives Discover. Any unlisted value, such as "JCB", falls back to
                    // Visa.
                    var cardType = response.TranResponse.CardType.ToUpper();
                    result.CardType = cardType == "M/C" ? CardTypes.MasterCard : (cardType == "VISA" ? CardTypes.Visa : (cardType == "DCVR" ? CardTypes.Discover : cardType == "AMEX" ? CardTypes.Amex : CardTypes.Visa));
                    result.RecordNo = response.TranResponse.RecordNo;
                }
            }
            else
            {
                result.Error = response.CmdResponse.TextResponse;
            }

            return result;
        }

        /// <summary>
        /// Voids a pre-authorisation by record number. addtionalRecordData is TranInfo XML like the
        /// one built in CreditCardPreAuth and is deserialised into the transaction. Only Purchase
        /// is set, so Authorize is left out of the XML. When approved, the result carries the raw
        /// reply; otherwise Error holds the processor text.
        /// </summary>
        public CreditCardResponse CreditCardPreAuthReverse(string invoiceNo, decimal amount, string recordNo, string addtionalRecordData)
        {
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            if (MercuryUseTestMID)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            transaction.TranType = TransType.Credit;
            transaction.TranCode = TransCode.VoidSaleByRecordNo;
            transaction.Frequency = "OneTime";
            transaction.RecordNo = recordNo;
            transaction.InvoiceNo = invoiceNo;
            // Uses the same fixed RefNo as CreditCardPreAuth.
            transaction.RefNo = "123456789";
            transaction.Memo = "PTPOS Version 10.10.01.26";
            transaction.Amount = new Amount { Purchase = amount };
            transaction.TranInfo = SerializerHelper.FromXml<TranInfo>(addtionalRecordData);
            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            CreditCardResponse result = new CreditCardResponse();
            if (response.CmdResponse.CmdStatus == CmdResponse.StatusApproved)
            {
                result.ResponseXml = responseXml;
            }
            else
                result.Error = response.CmdResponse.TextResponse;
            return result;
        }

        /// <summary>
        /// Voids a credit sale. recordNo is sent as both the invoice and the record number, and the
        /// stored AuthCode, when addtionalRecordData is given, becomes RefNo. An empty result Error
        /// means approved.
        /// </summary>
        public CreditCardResponse CreditCardVoidSale(string recordNo, decimal amount, string addtionalRecordData = null)
        {
            TranInfo tranInfo = SerializerHelper.FromXml<TranInfo>(addtionalRecordData);
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            if (MercuryUseTestMID)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            transaction.TranType = TransType.Credit;
            transaction.TranCode = TransCode.VoidSaleByRecordNo;
            transaction.InvoiceNo = recordNo;
            // The null-conditional leaves RefNo null when no TranInfo was recovered.
            transaction.RefNo = tranInfo?.AuthCode;
            transaction.Memo = "PTPOS Version 10.10.01.26";
            transaction.Amount = new Amount { Authorize = amount, Purchase = amount };
            transaction.Frequency = "OneTime";
            transaction.RecordNo = recordNo;
            transaction.TranInfo = tranInfo;

            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            CreditCardResponse result = new CreditCardResponse();
            if (response.CmdResponse.CmdStatus != CmdResponse.StatusApproved)
                result.Error = response.CmdResponse.TextResponse;
            return result;
        }

        #endregion

        #region GiftCardService Members

        /// <summary>
        /// Checks a gift card balance. No Amount is set, RefNo repeats the invoice number, and on
        /// approval only Balance is filled.
        /// </summary>
        public GiftCardResponse GiftCardBalanceCheck(string invoiceNo, string acctNo)
        {
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            if (MercuryUseTestMID)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            // Gift transactions set port 9100 here, so the 9000 default in
            // SendRequestThroughActiveX does not apply.
            transaction.IpPort = "9100";
            transaction.TranType = TransType.GiftPrepaid;
            transaction.TranCode = TransCode.Balance;
            transaction.InvoiceNo = invoiceNo;
            transaction.RefNo = invoiceNo;
            transaction.Memo = "PTPOS Version 10.10.01.26";
            transaction.Account = new Account { AcctNo = acctNo };
            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            GiftCardResponse result = new GiftCardResponse();
            if (response.CmdResponse.CmdStatus == CmdResponse.StatusApproved)
                result.Balance = response.TranResponse.Amount.Balance;
            else
                result.Error = response.CmdResponse.TextResponse;
            return result;
        }

        /// <summary>
        /// Runs a gift sale using NoNSFSale. On approval the TranInfo also records the card number
        /// and new balance, which GiftCardVoidSale reads back for the void.
        /// </summary>
        public GiftCardResponse GiftCardNoNSFSale(string invoiceNo, string acctNo, decimal amount)
        {
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            if (MercuryUseTestMID)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            transaction.IpPort = "9100";
            transaction.TranType = TransType.GiftPrepaid;
            transaction.TranCode = TransCode.NoNSFSale;
            transaction.InvoiceNo = invoiceNo;
            transaction.RefNo = invoiceNo;
            transaction.Memo = "PTPOS Version 10.10.01.26";
            transaction.Account = new Account { AcctNo = acctNo };
            transaction.Amount = new Amount { Authorize = amount, Purchase = amount };
            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            GiftCardResponse result = new GiftCardResponse();
            if (response.CmdResponse.CmdStatus == CmdResponse.StatusApproved)
            {
                result.ResponseXml = responseXml;
                result.Balance = response.TranResponse.Amount.Balance;
                result.TranInfo = SerializerHelper.ToXml(new TranInfo
                    {
                        AcqRefData = response.TranResponse.AcqRefData,
                        AuthCode = response.TranResponse.AuthCode,
                        ProcessData = response.TranResponse.ProcessData,
                        GiftCartAcct = acctNo,
                        GiftCartBalance = response.TranResponse.Amount.Balance
                    });
            }
            else
                result.Error = response.CmdResponse.TextResponse;
            return result;
        }

        /// <summary>
        /// Voids a gift sale from the TranInfo XML stored by GiftCardNoNSFSale. Its AuthCode
        /// becomes RefNo and its GiftCartAcct becomes the account number. recordNo is sent only as
        /// the invoice number.
        /// </summary>
        public GiftCardResponse GiftCardVoidSale(string recordNo, decimal amount, string addtionalRecordData)
        {
            TranInfo tranInfo = SerializerHelper.FromXml<TranInfo>(addtionalRecordData);
            Transaction transaction = new Transaction();
            transaction.MerchantID = this.MerchantId;
            transaction.OperatorID = this.OperatorId;
            if (MercuryUseTestMID)
            {
                transaction.MerchantID = TestingMerchantId;
                transaction.OperatorID = "test";
            }
            transaction.IpPort = "9100";
            transaction.TranType = TransType.GiftPrepaid;
            transaction.TranCode = TransCode.VoidSale;
            transaction.TranInfo = tranInfo;
            transaction.InvoiceNo = recordNo;
            transaction.RefNo = tranInfo.AuthCode;
            transaction.Memo = "PTPOS Version 10.10.01.26";
            transaction.Account = new Account { AcctNo = tranInfo.GiftCartAcct };
            transaction.Amount = new Amount { Authorize = amount, Purchase = amount };
            string responseXml = this.SendRequest(transaction);
            RStream response = SerializerHelper.FromXml<RStream>(responseXml);
            GiftCardResponse result = new GiftCardResponse();
            if (response.CmdResponse.CmdStatus != CmdResponse.StatusApproved)
                result.Error = response.CmdResponse.TextResponse;
            return result;
        }

        #endregion

        /// <summary>
        /// Only a null Password routes the transaction through the client; when a Password is set,
        /// null is returned.
        /// </summary>
        private string SendRequest(Transaction trans)
        {
            if (this.Password == null)
                return SendRequestThroughActiveX(trans);
            return null;
        }

        /// <summary>
        /// Sends one transaction. Exceptions inside the loop become either a retry or an error
        /// RStream serialised as reply XML, so callers parse every outcome the same way.
        /// </summary>
        private string SendRequestThroughActiveX(Transaction trans)
        {
            string responseXml = null;
            var url = this.PrimaryServiceURL;
            // In testing mode the address comes from the constants, with gift types using the GC
            // constant.
            if (MercuryTesting)
            {
                url = TestingPrimaryServiceURL;
                if (trans.TranType == TransType.GiftPrepaid)
                {
                    url = GCTestingPrimaryServiceURL;
                }
            }
            
            // Runs at most twice. The first failure on PrimaryServiceURL switches url to
            // SecondaryServiceURL and continues; url then no longer equals PrimaryServiceURL, so a
            // second failure produces the error reply. In testing mode url holds a test constant,
            // so failover occurs only if PrimaryServiceURL equals it.
            while (true)
            {
                try
                {
                    // A new client is created for each attempt.
                    var client = new DSICLIENTXLib.DSICLientX();
                    // The port and address are written into the caller's Transaction, so a retry
                    // reuses the port.
                    if (trans.IpPort == null)
                        trans.IpPort = "9000";  //Default port
                    trans.IpAddress = url;
                    TStream tStream = new TStream { Transaction = trans };
                    var requestXml = SerializerHelper.ToXml(tStream);
                    responseXml = client.ProcessTransaction(requestXml, 1, BRASALIX.Common.Constants.BRASALIX_PAYMENT_MIDDLEWARE_LIVE_PORTAL_ACTIVEX_KEY, "");
                }
                catch (Exception ex)
                {
                    // Unwraps to the innermost exception, so its message, not a wrapper's, is
                    // traced and put into the error reply.
                    while (ex.InnerException != null)
                        ex = ex.InnerException;
                    System.Diagnostics.Trace.TraceError(ex.Message + Environment.NewLine + ex.StackTrace);
                    if (url == PrimaryServiceURL && SecondaryServiceURL != PrimaryServiceURL)
                    {
                        url = SecondaryServiceURL;
                        if (MercuryTesting)
                            url = SecondaryServiceURL;
                        continue;
                    }
                    // Builds a reply with StatusError and the exception text, so the calling
                    // method reports it as Error, just like a processor decline.
                    RStream response = new RStream { CmdResponse = new CmdResponse { CmdStatus = CmdResponse.StatusError, TextResponse = ex.Message } };
                    responseXml = SerializerHelper.ToXml(response);
                }
                break;
            }
            return responseXml;
        }
    }
}
