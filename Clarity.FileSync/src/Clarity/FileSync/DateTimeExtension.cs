using System;

namespace Clarity.FileSync
{
    public static class DateTimeExtension
    {
        /// <summary>The time as an RFC 3339 timestamp with its UTC offset, e.g. 2024-05-01T13:45:00+02:00.</summary>
        public static string ToRFC3339Offset(this DateTime time)
        {
            return new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:ssK");
        }
    }
}
