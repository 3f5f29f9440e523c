/*
 * Entity with a long key; its Items collection is loaded through the CheckId column of
 * RP_CheckItem, as the ForeignKey attribute on that collection names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    /// <summary>
    /// A stored copy of a Check, overwritten from the live check by RPCheckRepository.
    /// </summary>
    public class RP_Check
    {
        [Key]
        public long id { get; set; }
        public long? NewId { get; set; }
        public Guid CustomerId { get; set; }
        public Guid? AgentId { get; set; }
        public int? AddressId { get; set; }
        public int? PhoneId { get; set; }
        public int? CheckSourceId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public DateTime? SalesDate { get; set; }
        public int ModifiedCount { get; set; }
        public string IPAddress { get; set; }
        public string UserAgent { get; set; }
        /// <summary>
        /// CheckId here names the property on RP_CheckItem, not on this class, so every item whose
        /// CheckId equals this id belongs to Items.
        /// </summary>
        [ForeignKey("CheckId")]
        public virtual ICollection<RP_CheckItem> Items { get; set; }
    }
}
