using System;

namespace BRASALIX.Models
{
    /// <summary>
    /// Times of day are stored as "hh:mm:ss" text: SQLite's Entity Framework provider has no time
    /// type.
    /// </summary>
    public static class StoreTime
    {
        public static TimeSpan? Parse(string text)
        {
            return string.IsNullOrEmpty(text) ? (TimeSpan?)null : TimeSpan.Parse(text);
        }

        public static string Format(TimeSpan? time)
        {
            return time.HasValue ? time.Value.ToString(@"hh\:mm\:ss") : null;
        }
    }
}
