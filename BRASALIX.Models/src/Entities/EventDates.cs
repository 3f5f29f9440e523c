using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A date of an event and the hours it runs that day.
    /// </summary>
    public class EventDates
    {
        [Key]
        public int Id { get; set; }
        public int EventID { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime StartHour { get; set; }
        public DateTime EndHour { get; set; }
    }
}
