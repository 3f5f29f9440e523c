using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models.EntityModel
{
    /// <summary>
    /// The Firebase messaging token of a device, one row per DeviceID.
    /// </summary>
    public class FCMTokenDevice
    {
        [Key]
        public int Id { get; set; }
        public string DeviceID { get; set; }
        public string FCMToken { get; set; }
        public Guid UserId { get; set; }
        public bool IsGuest { get; set; }
        public Guid? StoreId { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime LastActivatedDate { get; set; }
    }
}
