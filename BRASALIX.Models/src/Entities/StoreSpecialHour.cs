/*
 * Maps one dated special-hours row whose open and close times are stored as text columns. The
 * nullable TimeSpan wrappers convert through StoreTime on every get and set, so only the text
 * properties reach the database and only the TimeSpan ones appear in JSON.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// Hours of one date that replace the weekly hours of an order type, or close the store.
    /// </summary>
    public class StoreSpecialHour
    {
        [Key]
        public int Id { get; set; }
        public Guid storeId { get; set; }
        public DateTime Date { get; set; }
        public int OrderTypeId { get; set; }
        public virtual OrderType OrderType { get; set; }
        public bool Closed { get; set; }
        [Column("OpenHour"), JsonIgnore]
        public string OpenHourText { get; set; }
        [NotMapped]
        public TimeSpan? OpenHour { get { return StoreTime.Parse(OpenHourText); } set { OpenHourText = StoreTime.Format(value); } }
        [Column("CloseHour"), JsonIgnore]
        public string CloseHourText { get; set; }
        [NotMapped]
        public TimeSpan? CloseHour { get { return StoreTime.Parse(CloseHourText); } set { CloseHourText = StoreTime.Format(value); } }
        public int? ReasonId { get; set; }
        public virtual StoreSpecialHourReason Reason { get; set; }
    }
}
