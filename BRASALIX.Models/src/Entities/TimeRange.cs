using System;

namespace BRASALIX.Models
{
    /// <summary>
    /// Opening hours of one day. A closed day has no Start or End, only a Reason.
    /// </summary>
    public class TimeRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Reason { get; set; }
    }
}
