using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store's credentials for one payment processor. AdditionalData is a JSON object of extra
    /// processor settings, e.g. {"MerchantId":"123"}.
    /// </summary>
    public class StorePaymentProcessor
    {
        [Key]
        public int Id { get; set; }
        public Guid StoreId { get; set; }
        public int? OnlineProcessorId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }
        public string AdditionalData { get; set; }

        [NotMapped]
        public Dictionary<string, string> AdditionalDataDictionary
        {
            get { return string.IsNullOrWhiteSpace(AdditionalData) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(AdditionalData); }
        }
    }
}
