/*
 * Converts between DateTime and millisecond or second counts since 1970-01-01, averages instants,
 * and formats TimeSpans as short unit strings.
 */
using System;

namespace MITEVEX.Core.Utilities
{
    public class TimeUtils
    {
        public static string DateFormatUTC => "yyyy-MM-dd HH:mm:ss:fffZ";
        public static string DateFormatDefault => "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The epoch DateTime has unspecified Kind, so results carry that Kind too.
        /// </summary>
        public static DateTime DateTimeFromMilliseconds(long milliseconds)
        {
            return new DateTime(1970, 1, 1).AddMilliseconds(milliseconds);
        }
        public static DateTime DateTimeFromSeconds(long seconds)
        {
            return new DateTime(1970, 1, 1).AddSeconds(seconds);
        }
        public static DateTime GetAverageDateTime(DateTime one, DateTime two)
        {
            var millisecondsOne = TimeUtils.MillisecondsFromDateTimeUTC(one);
            var millisecondsTwo = TimeUtils.MillisecondsFromDateTimeUTC(two);

            if (millisecondsOne < millisecondsTwo)
            {
                // Integer division truncates: 1000 ms and 1003 ms give 1001 ms.
                return TimeUtils.DateTimeFromMilliseconds(((millisecondsTwo - millisecondsOne) / 2) + millisecondsOne);
            }
            else
            {
                return TimeUtils.DateTimeFromMilliseconds(((millisecondsOne - millisecondsTwo) / 2) + millisecondsTwo);
            }
        }

        public static DateTime GetAverageDateTime(DateTime one, DateTime two, DateTime three)
        {
            var millisecondsOne = TimeUtils.MillisecondsFromDateTimeUTC(one);
            var millisecondsTwo = TimeUtils.MillisecondsFromDateTimeUTC(two);
            var millisecondsThree = TimeUtils.MillisecondsFromDateTimeUTC(three);

            // Averaging offsets from the earliest value keeps the sum near the spread of the three
            // times rather than three full epoch counts.
            var min = Math.Min(Math.Min(millisecondsOne, millisecondsTwo), millisecondsThree);
            var resolvedMillisecondsOne = millisecondsOne - min;
            var resolvedMillisecondsTwo = millisecondsTwo - min;
            var resolvedMillisecondsThree = millisecondsThree - min;

            // Example: 100, 104, 110 give offsets 0, 4, 10, summing to 14; 14 / 3 = 4, so the
            // result is 104.
            var resolvedMilliseconds = (resolvedMillisecondsOne + resolvedMillisecondsTwo + resolvedMillisecondsThree) / 3;

            return TimeUtils.DateTimeFromMilliseconds((min + resolvedMilliseconds));
        }

        public static string GetRoundedTimeStringFromSpan(TimeSpan span)
        {
            // Only the largest whole unit is kept: 90 minutes has TotalHours 1.5, so it yields
            // "1h".
            if (span.TotalDays >= 1)
                return $"{span.Days}d";
            else if (span.TotalHours >= 1)
                return $"{span.Hours}h";
            else if (span.TotalMinutes >= 1)
                return $"{span.Minutes}m";
            else
                return $"{span.Seconds}s";
        }

        /// <summary>
        /// Zero components are omitted: 1h 0m 5s gives "1h5s". Spans under one second give an empty
        /// string.
        /// </summary>
        public static string GetTimeStringFromSpan(TimeSpan span)
        {
            string time = "";
            if (span.Days >= 1)
                time += $"{span.Days}d";
            if (span.Hours >= 1)
                time += $"{span.Hours}h";
            if (span.Minutes >= 1)
                time += $"{span.Minutes}m";
            if (span.Seconds >= 1)
                time += $"{span.Seconds}s";

            return time;
        }

        public static Int64 MillisecondsFromDateTimeUTC(DateTime dateTimeUTC)
        {
            // Convert.ToInt64 rounds the fractional milliseconds to the nearest integer, with ties
            // going to even.
            return Convert.ToInt64((dateTimeUTC - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        public static Int64 SecondsFromDateTimeUTC(DateTime dateTimeUTC)
        {
            // Fractional seconds are rounded the same way, so 1.5 s becomes 2 and 2.5 s becomes 2.
            return Convert.ToInt64((dateTimeUTC - new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
