using System;

namespace ObroNex.utils
{
    public class TimeUtil
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetTimeStamp()
        {
            // Casting truncates, so 1.9 ms since the epoch gives 1.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
