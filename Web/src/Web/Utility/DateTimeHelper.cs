using System;

namespace Web.Utility
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Turns a time on the server's clock into the store's wall-clock time. timeZone is the
        /// store's fixed UTC offset in hours (-5 Eastern to -8 Pacific); daylight saving is not
        /// applied.
        /// </summary>
        public static DateTime ServerToLocalTime(DateTime serverTime, int timeZone)
        {
            return new DateTime(serverTime.ToUniversalTime().AddHours(timeZone).Ticks);
        }
    }
}
