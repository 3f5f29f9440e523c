/*
 * Entity for a franchise's event. It holds its sale window and order type, plus the PLUs and
 * descriptions used for its delivery, date and time lines.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A franchise's merchandise event, sold from StartDate to EndDate through products of
    /// ProductCategory.
    /// </summary>
    public class Events
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// Nullable, so an event may be stored with no franchise.
        /// </summary>
        public Guid? franchiseid { get; set; }
        public string EventName { get; set; }
        public string EventTitle { get; set; }
        public string ProductCategory { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int OrderTypeId { get; set; }
        /// <summary>
        /// A nullable flag, so readers must decide how null is treated alongside true and false.
        /// </summary>
        public bool? ChargeCreditCard { get; set; }
        public int? DeliveryPlu { get; set; }
        public int? EventDatePlu { get; set; }
        public int? EventTimePlu { get; set; }
        public string EventDateDes { get; set; }
        public string EventTimeDes { get; set; }
    }
}
