using System;

namespace BRASALIX.Models
{
    /// <summary>
    /// The hours of one order type on one date.
    /// </summary>
    public class DayTimeRange
    {
        public DateTime WeekDate { get; set; }
        public int OrderTypeId { get; set; }
        public OrderType OrderType { get; set; }
        public TimeRange TimeRange { get; set; }
    }
}
