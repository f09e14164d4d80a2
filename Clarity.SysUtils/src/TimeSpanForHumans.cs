using System;
using System.Collections.Generic;

namespace Clarity.SysUtils
{
    public static class TimeSpanForHumans
    {
        /// <summary>
        ///     The time span as a person says it: "1 hour 5 minutes", "2 seconds", "300 milliseconds".
        /// </summary>
        public static string ToNiceString(this TimeSpan ts)
        {
            var parts = new List<string>();
            add(parts, (int)ts.TotalDays, "day");
            add(parts, ts.Hours, "hour");
            add(parts, ts.Minutes, "minute");
            add(parts, ts.Seconds, "second");
            if (parts.Count == 0)
            {
                add(parts, ts.Milliseconds, "millisecond");
            }

            return parts.Count == 0 ? "0 seconds" : string.Join(" ", parts);
        }

        /// <summary>
        ///     The time span for the end of a log line: " in 1 minute 5 seconds".
        /// </summary>
        public static string ShowTimespan(TimeSpan ts)
        {
            return " in " + ts.ToNiceString();
        }

        static void add(List<string> parts, int value, string unit)
        {
            if (value != 0)
            {
                parts.Add($"{value} {unit}" + (Math.Abs(value) == 1 ? "" : "s"));
            }
        }
    }
}
