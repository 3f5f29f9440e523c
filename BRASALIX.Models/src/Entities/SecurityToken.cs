using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A short-lived token awarded to a user at an IP address.
    /// </summary>
    public class SecurityToken
    {
        [Key]
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string IPAddress { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ExpiresOn { get; set; }
    }
}
