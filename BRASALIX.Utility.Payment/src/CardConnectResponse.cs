/*
 * Describes a gateway reply as Newtonsoft.Json mapping classes, with CTResponse at the top level
 * holding a code, status, exchange id, a list of Link entries and a Payload. The Payload holds an
 * Error, a CTTransaction and a payload-type string. A caller deserializes once into CTResponse and
 * then inspects Payload.Error or Payload.Transaction. Each JSON key comes from a JsonProperty
 * attribute, mostly hyphenated names, and each scalar value is held as a string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;


namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// One transaction record whose amount, dates and card fields all stay as strings, so any
    /// numeric or date handling is left to the caller.
    /// </summary>
    public class CTTransaction
    {
       
   
        [Newtonsoft.Json.JsonProperty("amount")]
        public string Amount { get; set; }
       
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }
       
        [Newtonsoft.Json.JsonProperty("created")]
        public string Created { get; set; }
        
        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }
        
        [Newtonsoft.Json.JsonProperty("result")]
        public string Result { get; set; }
        
        [Newtonsoft.Json.JsonProperty("card")]
        public string Card { get; set; }
        
        [Newtonsoft.Json.JsonProperty("authorization-code")]
        public string AuthorizationCode { get; set; }
        
        [Newtonsoft.Json.JsonProperty("batch-string-id")]
        public string BatchStringId { get; set; }
        
        [Newtonsoft.Json.JsonProperty("display-message")]
        public string DisplayMessage { get; set; }
        
        [Newtonsoft.Json.JsonProperty("result-code")]
        public string ResultCode { get; set; }
        
        [Newtonsoft.Json.JsonProperty("exp-date")]
        public string ExpDate { get; set; }
        
        [Newtonsoft.Json.JsonProperty("software-type")]
        public string SoftwareType { get; set; }
        
        [Newtonsoft.Json.JsonProperty("card-type")]
        public string CardType { get; set; }
        
        [Newtonsoft.Json.JsonProperty("last-four")]
        public string LastFour { get; set; }
        
        [Newtonsoft.Json.JsonProperty("merchant-id")]
        public string MerchantId { get; set; }
        
        [Newtonsoft.Json.JsonProperty("terminal-id")]
        public string TerminalId { get; set; }
        
        [Newtonsoft.Json.JsonProperty("avs-result-code")]
        public string AvsResultCode { get; set; }
        
        [Newtonsoft.Json.JsonProperty("csc-result-code")]
        public string CSCResultCode { get; set; }
        
        /// <summary>
        /// Only the attribute controls the JSON key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("service-fee")]
        public string servicefee { get; set; }

    }

    /// <summary>
    /// A key missing from the JSON leaves the matching property null, so check Error and
    /// Transaction for null before use.
    /// </summary>
    public class Payload
    {
      
        [Newtonsoft.Json.JsonProperty("error")]
        public Error Error { get; set; }
     
        [Newtonsoft.Json.JsonProperty("transaction")]
        public CTTransaction Transaction { get; set; }
        
        [Newtonsoft.Json.JsonProperty("payloadType")]
        public  string PayloadType { get; set; }
    }

    /// <summary>
    /// Root type to deserialize into; Code and Status are strings, so a numeric comparison needs a
    /// parse first.
    /// </summary>
    public class CTResponse
    {
       
        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }
      
        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; }
       
        [Newtonsoft.Json.JsonProperty("exchange-id")]
        public string ExchangeId { get; set; }
        
        [Newtonsoft.Json.JsonProperty("links")]
        public List<Link> Links { get; set; }
       
        [Newtonsoft.Json.JsonProperty("payload")]
       public Payload Payload { get; set; }
              
    }

    /// <summary>
    /// Its result-code key is the same one CTTransaction uses, so a result code may sit in either
    /// branch of Payload.
    /// </summary>
    public class Error
    {
        [Newtonsoft.Json.JsonProperty("error-message")]
        public string ErrorMessage { get; set; }
        [Newtonsoft.Json.JsonProperty("result-code")]
        public string ResultCode { get; set; }
    }


}
