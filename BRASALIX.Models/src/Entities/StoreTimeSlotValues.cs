using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A blocked service-time slot of a store and order type: BlockSlotTime to BlockSlotTimeEnd.
    /// </summary>
    public class StoreTimeSlotValues
    {
        [Key]
        public int Id { get; set; }
        public Guid StoreId { get; set; }
        public int OrderTypeId { get; set; }
        public DateTime BlockSlotTime { get; set; }
        public DateTime BlockSlotTimeEnd { get; set; }
        public int BlockSlotTimeMinutes { get; set; }
    }
}
