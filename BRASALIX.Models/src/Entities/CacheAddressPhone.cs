using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRASALIX.Models
{
    /// <summary>
    /// Single row bumped whenever address and phone caches should refresh.
    /// </summary>
    public class CacheAddressPhone
    {
        [Key]
        public int id { get; set; }
        public int ChangeCount { get; set; }
        /// <summary>
        /// Stored as a date and time: SQLite's Entity Framework provider has no offset type.
        /// </summary>
        [Column("TimeStamp")]
        public DateTime TimeStampValue { get; set; }
        [NotMapped]
        public DateTimeOffset TimeStamp { get { return TimeStampValue; } set { TimeStampValue = value.LocalDateTime; } }
    }
}
