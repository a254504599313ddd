/*
 * Converts a DateTimeOffset to Unix time and returns the platform formatter's date-time text for
 * it as is.
 */
using System;
using TokenLib;
using TokenLib.Standard;


namespace XTokenPortable
{
    public class DateTimeFormatter
    {
        public static string LocalDateTimeFromTimestamp(DateTimeOffset timeStamp)
        {
            return PlatformTools.Get().GetFormattedDateTime(TimeUtils.ConvertDateTimeToUnixTime(timeStamp));
        }

    }
}
