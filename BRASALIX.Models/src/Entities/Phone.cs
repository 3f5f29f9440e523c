using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    public class Phone : IAddressData
    {
        [Key]
        public int id { get; set; }
        public Guid? UserId { get; set; }
        public string Type { get; set; }
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        /// <summary>The number without area code, e.g. "555-1234".</summary>
        public string Number { get; set; }
        public bool NotActive { get; set; }
        public DateTime LastUpdatedOn { get; set; }

        /// <summary>"(AreaCode) Number", or Number alone when there is no area code.</summary>
        [NotMapped]
        public string FullPhoneNumber { get { return string.IsNullOrEmpty(AreaCode) ? Number : "(" + AreaCode + ") " + Number; } }
    }
}
