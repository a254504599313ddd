/*
 * Converts a DateTimeOffset to whole seconds since the UTC Unix epoch; Convert.ToInt64 rounds
 * fractional seconds rather than truncating them.
 */
using System;

namespace TokenLib
{
    public static class TimeUtils
    {
        public static long ConvertDateTimeToUnixTime(DateTimeOffset date)
        {
            return Convert.ToInt64((date.ToUniversalTime() - EpochDateTime).TotalSeconds);
        }

        private static readonly DateTime EpochDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
