/*
 * Runs card payments through the SecureSubmit SDK behind IGenericHostedPaymentService: authorize
 * or charge a token, then refund, reverse or void by gateway transaction id. Each method builds
 * its own HpsServicesConfig from the password property and a new HpsCreditService, so no gateway
 * state is shared between calls and password must be set before any call. PaymentAuth chains
 * several gateway calls: the sale, a reversal when the AVS or CVV check fails, and a detail lookup
 * whose report fills the returned TransactionResponse. No method lets an exception escape; each
 * failure comes back as a TransactionResponse with Error text, and Error is null on success.
 */
using BRASALIX.Utility.Payment;
using SecureSubmit.Entities;
using SecureSubmit.Infrastructure;
using SecureSubmit.Services;
using System;
using System.Collections.Generic;

namespace BRASALIX.Utility.Payment
{
    public class HeartlandPaymentService : IGenericHostedPaymentService
    {
        public String url { get; set; }
        public String username { get; set; }
        /// <summary>
        /// Each method copies this into HpsServicesConfig.SecretApiKey when it builds its gateway
        /// config.
        /// </summary>
        public String password { get; set; }
        /// <summary>
        /// Charges the token when charge is true, otherwise only authorizes it, for amount in US
        /// dollars with zip as the only cardholder data. isGenerateMultitoken asks the gateway for
        /// a reusable token and also turns on the CVV check further down.
        /// </summary>
        public TransactionResponse PaymentAuth(string token, decimal amount, string zip, bool isGenerateMultitoken, bool charge, decimal serviceFee = 0, decimal tip = 0)        
        {
            try
            {
                // Rebuilt on every call with password as the secret key; the developer id and
                // version strings are sent as they stand.
                var config = new HpsServicesConfig
                {

                    SecretApiKey = password,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };
                var creditService = new HpsCreditService(config);
                // The zip is the only cardholder data sent; it feeds the address verification
                // whose result is checked below.
                var cardHolder = new HpsCardHolder
                {
                    Address = new HpsAddress
                    {
                        Zip = zip
                    }
                };

                    HpsAuthorization response;
                // Reset before every gateway call below, so RawRequestDateTime records when the
                // last call before the returned response began, not when this method started.
                DateTime dtReq = DateTime.Now;
                if (charge)
                {
                     dtReq = DateTime.Now;
                    // isGenerateMultitoken is forwarded so the reply can carry TokenData, which is
                    // read at the end only when that flag is set.
                    response = creditService.Charge(
                      amount,
                      "usd",
                      token,
                      cardHolder,
                      isGenerateMultitoken,null,false,null, 0m);                    
                }
                else
                {
                    dtReq = DateTime.Now;
                    response = creditService.Authorize(
                      amount,
                      "usd",
                      token,
                      cardHolder,
                      isGenerateMultitoken);
                }

                // Reverses the sale when the AVS code is null or empty, is one of R, U, S, G or I,
                // or is C. A null code makes the left side true, so Equals is never called on it.
                // Example: code Y passes both tests and processing goes on; code C passes the left
                // test but matches on the right, so the amount is reversed.
                if (!(!string.IsNullOrEmpty(response.AvsResultCode) && !response.AvsResultCode.Equals("R") && !response.AvsResultCode.Equals("U") && !response.AvsResultCode.Equals("S") && !response.AvsResultCode.Equals("G") && !response.AvsResultCode.Equals("I")) || response.AvsResultCode.Equals("C"))
                {
                    dtReq = DateTime.Now;
                    HpsReversal reverseResponse =
                       creditService.Reverse(response.TransactionId, amount);

                    // AVS text, when present, goes in front of the fixed message so the caller
                    // sees why the reversal happened. ErrorCode comes from the reversal reply, not
                    // from the original sale.
                    string errorPrefix = "";
                    if (!string.IsNullOrEmpty(response.AvsResultText))
                        errorPrefix += response.AvsResultText + ". ";

                    return new TransactionResponse
                    {
                        TransactionId = reverseResponse.TransactionId,
                        ErrorCode = (reverseResponse.AvsResultCode),
                        RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(reverseResponse),
                        RawRequestDateTime =dtReq,
                        RawResponseDateTime = DateTime.Now,
                        Error = errorPrefix + "We are sorry,your transaction has been reversed.Please verify and try later."

                    };
                }

                if ((isGenerateMultitoken))
                {
                    // With a multitoken requested, any CVV result other than exactly M reverses
                    // the sale, including a null or empty one. Without a multitoken the CVV result
                    // is not checked.
                    if ((string.IsNullOrEmpty(response.CvvResultCode) || !response.CvvResultCode.Equals("M")))
                    {
                        dtReq = DateTime.Now;
                        HpsReversal reverseResponse =
                           creditService.Reverse(response.TransactionId, amount);

                        string errorPrefix = "";
                        if (!string.IsNullOrEmpty(response.CvvResultText))
                            errorPrefix += response.CvvResultText + ". ";

                        // Unlike the AVS path, this reply also carries the reversal's CVV code and
                        // text, and it appends the reversal transaction id to the message.
                        return new TransactionResponse
                        {
                            TransactionId = reverseResponse.TransactionId,
                            ErrorCode = (reverseResponse.AvsResultCode),
                            RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(reverseResponse),
                            CvvResultCode = reverseResponse.CvvResultCode,
                            CvvResultText = reverseResponse.CvvResultText,
                            RawResponseDateTime = DateTime.Now,
                            RawRequestDateTime = dtReq,
                            Error = errorPrefix + "We are sorry,your transaction has been reversed.Please verify and try later. Transaction Id =" + reverseResponse.TransactionId.ToString()

                        };
                    }
                }
                    // Reached only after both checks pass. The sale is looked up by id, so the
                    // returned fields come from the gateway's report rather than from the sale
                    // reply.
                    dtReq = DateTime.Now;
                    HpsReportTransactionDetails rpDetails =
                      creditService.Get(response.TransactionId);

                // A gateway exception is reported ahead of an issuer exception when both are set.
                // If Exceptions is non-null but both are null, control falls through to the
                // success response.
                if (rpDetails.Exceptions != null)
                {
                    if (rpDetails.Exceptions.GatewayException != null)
                        return new TransactionResponse
                        {
                            TransactionId = rpDetails.TransactionId,
                            ErrorCode = (rpDetails.AvsResultCode),
                            RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(rpDetails),
                            RawResponseDateTime = rpDetails.TransactionUtcDate,
                            RawRequestDateTime = dtReq,
                            Error = rpDetails.Exceptions.GatewayException.Message
                        };
                    else if (rpDetails.Exceptions.IssuerException != null)
                        return new TransactionResponse
                        {
                            TransactionId = rpDetails.TransactionId,
                            ErrorCode = (rpDetails.AvsResultCode),
                            RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(rpDetails),
                            RawResponseDateTime = rpDetails.TransactionUtcDate,
                            RawRequestDateTime = dtReq,
                            Error = rpDetails.Exceptions.IssuerException.Message
                        };
                }
                // Success result built from the detail report. FirstDigit is the first character
                // of the masked card number. RawResponseDateTime is the report's UTC transaction
                // date, while RawRequestDateTime is local time from DateTime.Now.
                var res = new TransactionResponse
                  {
                      AuthorizationCode = rpDetails.AuthorizationCode,
                      AuthorizedAmount = rpDetails.AuthorizedAmount,
                      AvsResultCode = rpDetails.AvsResultCode,
                      AvsResultText = rpDetails.AvsResultText,

                      CardType = rpDetails.CardType,
                      ClientTransactionId = rpDetails.ClientTransactionId,

                      CpcIndicator = rpDetails.CpcIndicator,

                      CustomerId = rpDetails.CustomerId,
                      CvvResultCode = rpDetails.CvvResultCode,
                      CvvResultText = rpDetails.CvvResultText,

                      Descriptor = rpDetails.Descriptor,
                      EMVIssuerResp=rpDetails.EMVIssuerResp,
                      InvoiceNumber = rpDetails.InvoiceNumber,

                      IssuerTransactionId = rpDetails.IssuerTransactionId,
                      IssuerValidationCode = rpDetails.IssuerValidationCode,

                      MaskedCardNumber = rpDetails.MaskedCardNumber,

                      Memo = rpDetails.Memo,
                      FirstDigit = rpDetails.MaskedCardNumber.Substring(0, 1),
                      OriginalTransactionId = rpDetails.OriginalTransactionId,

                      ReferenceNumber = rpDetails.ReferenceNumber,
                      ResponseCode = rpDetails.ResponseCode,
                      ResponseText = rpDetails.ResponseText,

                      SettlementAmount = rpDetails.SettlementAmount,
                      TransactionId = rpDetails.TransactionId,
                      TransactionStatus = rpDetails.TransactionStatus,
                      TransactionType = rpDetails.TransactionType.ToString(),
                      TransactionUtcDate = rpDetails.TransactionUtcDate,
                      Error = null,
                      TokenValue=token,
                      RawRequestDateTime = dtReq,
                      RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(rpDetails),
                      RawResponseDateTime =rpDetails.TransactionUtcDate
                  };
                // With a multitoken, the gateway's token replaces the caller's token in TokenValue
                // and is also copied to MultiToken; otherwise TokenValue keeps the input token.
                if (isGenerateMultitoken)
                {
                    res.TokenRspCode = response.TokenData.TokenRspCode;
                    res.TokenRspMsg = response.TokenData.TokenRspMsg;
                    res.TokenValue = response.TokenData.TokenValue;
                    res.MultiToken = response.TokenData.TokenValue;
                }
                return res;
            }
            catch (HpsInvalidRequestException e)
            {
                // Exception codes are compared through their string forms. An unknown-issuer code
                // gets a fixed message, and any other invalid-request code is reported with the
                // exception text.
                if (e.Code.ToString() == HpsExceptionCodes.UnknownIssuerResponse.ToString())
                {
                    return new TransactionResponse { Error = "Your Message" };
                }
                else
                {
                    return new TransactionResponse { Error = "Invalid Input: " + e.Message };
                }
            }
            catch (HpsAuthenticationException e)
            {
                return new TransactionResponse { Error = "Bad Config: " + e.Message };
            }
            catch (HpsCreditException e)
            {
                // Both branches set ErrorCode to the exception code's string form and build an
                // Error text holding the gateway transaction id and the issuer response code and
                // text from Details.
                if (e.Code.ToString() == HpsExceptionCodes.UnknownIssuerResponse.ToString())
                {
                    TransactionResponse ts = new TransactionResponse();
                    ts.ErrorCode = e.Code.ToString();
                    ts.Error = "The Number entered is not a valid Card Number : TransactionID-" + e.TransactionId.ToString() + " : Issuer Code-" + e.Details.IssuerResponseCode + " : Issuer Text-" + e.Details.IssuerResponseText + "";
                    return ts;
                }
                else
                {
                    string msg = (e.Message + " : TransactionID-" + e.TransactionId.ToString());
                    // Issuer details are appended only when Details is present; without them the
                    // message ends with the transaction id.
                    if (e.Details != null)
                    {
                        msg += " : Issuer Code-" + e.Details.IssuerResponseCode + " : Issuer Text-" + e.Details.IssuerResponseText + "";
                    }
                    return new TransactionResponse
                    {
                        ErrorCode = e.Code.ToString(),
                        Error = msg
                    };
                }
            }
            catch (HpsGatewayException e)
            {
                return new TransactionResponse { Error = "HpsGatewayException: " + e.Message };
            }
            catch (Exception e)
            {
                // Any exception not matched above returns its bare message, with ErrorCode and
                // TransactionId left unset.
                return new TransactionResponse { Error = e.Message };
            }
        }
        /// <summary>
        /// Refunds amount against an earlier gateway transaction. tranid must parse as a 64-bit
        /// integer; otherwise the FormatException is caught and returned like a gateway failure.
        /// The token is not sent and is only echoed back in TokenValue.
        /// </summary>
        public TransactionResponse PaymentRefund(decimal amount, string tranid, string token)
        {
            try
            {
                var processorTxnId = Int64.Parse(tranid);
                var config = new HpsServicesConfig
                {

                    SecretApiKey = password,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };
                var creditService = new HpsCreditService(config);
                var cardHolder = new HpsCardHolder
                {
                    Address = new HpsAddress
                    {
                        Zip = "46220"
                    }
                };


                var card = new HpsCreditCard
                {
                    Cvv = "123",
                    ExpMonth = 12,
                    ExpYear = 2025,
                    Number = "5473500000000014"
                };
                DateTime dtReq = DateTime.Now;

                // Only amount, currency and the parsed transaction id are sent; the two trailing
                // arguments are null.
                HpsRefund response = creditService.Refund(amount,
                          "usd", processorTxnId, null, null);
                return new TransactionResponse
                {
                    ClientTransactionId = response.ClientTransactionId,
                    ReferenceNumber = response.ReferenceNumber,
                    ResponseCode = response.ResponseCode,
                    ResponseText = response.ResponseText,
                    TransactionId = response.TransactionId,
                    RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response),
                    RawRequestDateTime = dtReq,
                    RawResponseDateTime =DateTime.Now,
                    Error = null,
                    TokenValue = token
                };
            }
            catch (Exception e)
            {
                // Every failure here, including a tranid that does not parse, is returned with
                // this prefix, which PaymentReverse and PaymentVoid also use.
                return new TransactionResponse { Error = "HpsGatewayException Reverse: " + e.Message };
            }

        }
        /// <summary>
        /// Reverses amount on the transaction named by tranid, which is parsed as Int64 as in
        /// PaymentRefund. The reply's AVS, CVV and response fields are copied out, and token is
        /// only echoed back.
        /// </summary>
        public TransactionResponse PaymentReverse(decimal amount, string tranid, string token = "")
        {
            try
            {
                var processorTxnId = Int64.Parse(tranid);

                var config = new HpsServicesConfig
                {


                    SecretApiKey = password,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };
                var creditService = new HpsCreditService(config);

                DateTime dtReq = DateTime.Now;

                HpsReversal response =
                    creditService.Reverse(processorTxnId, amount);
                return new TransactionResponse
                {
                    AvsResultCode = response.AvsResultCode,
                    AvsResultText = response.AvsResultText,
                    ClientTransactionId = response.ClientTransactionId,
                    CpcIndicator = response.CpcIndicator,
                    CvvResultCode = response.CvvResultCode,
                    CvvResultText = response.CvvResultText,
                    EMVIssuerResp = response.EMVIssuerResp,
                    ReferenceNumber = response.ReferenceNumber,
                    ResponseCode = response.ResponseCode,
                    ResponseText = response.ResponseText,
                    TransactionId = response.TransactionId,
                    Error = null,
                    TokenValue = token,
                    RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response),
                    RawRequestDateTime = dtReq,
                    RawResponseDateTime = DateTime.Now,
                };
            }
            catch (Exception e)
            {
                return new TransactionResponse { Error = "HpsGatewayException Reverse: " + e.Message };
            }

        }
        /// <summary>
        /// Voids the transaction named by tranid without an amount argument. token defaults to
        /// empty and is only echoed in TokenValue.
        /// </summary>
        public TransactionResponse PaymentVoid(string tranid, string token = "")
        {
            try
            {
                var processorTxnId = Int64.Parse(tranid);

                var config = new HpsServicesConfig
                {


                    SecretApiKey = password,
                    DeveloperId = "YOUR_DEVELOPER_ID",
                    VersionNumber = "YOUR_VERSION_NUMBER"
                };
                var creditService = new HpsCreditService(config);

                DateTime dtReq = DateTime.Now;

                HpsTransaction response =
                    creditService.Void(processorTxnId);
                return new TransactionResponse
                {
                    ClientTransactionId = response.ClientTransactionId,
                    EMVIssuerResp = response.EMVIssuerResp,
                    ReferenceNumber = response.ReferenceNumber,
                    ResponseCode = response.ResponseCode,
                    ResponseText = response.ResponseText,
                    TransactionId = response.TransactionId,
                    Error = null,
                    TokenValue = token,
                    RawResponse = Newtonsoft.Json.JsonConvert.SerializeObject(response),
                    RawRequestDateTime = dtReq,
                    RawResponseDateTime = DateTime.Now,
                };
            }
            catch (Exception e)
            {
                return new TransactionResponse { Error = "HpsGatewayException Reverse: " + e.Message };
            }

        }
        public void SetAdditionalData(Dictionary<string, string> additionalData)
        {
        }
    }
}
