using System;

namespace Jalvivik.Common
{
    public static class StringExtension
    {
        public static string TrimEndWithDots(this string value, int maxChars)
        {
            // A null value also ends in the catch and is returned as null.
            try
            {
                // A maxChars below 3 makes Substring throw, and the original value is returned.
                // For example, "abcdefgh" with a limit of 6 gives "abc...".
                return value.Length <= maxChars ? value : value.Substring(0, maxChars - "...".Length) + "...";
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// True for an absolute http or https address, so a report button's action can be told
        /// from a JSON action list.
        /// </summary>
        public static bool IsURLValid(this string value)
        {
            // Null, relative addresses and other schemes such as ftp give false.
            return Uri.TryCreate(value, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Two-digit year and calendar quarter, so 2024-05-10 gives "24.2".
        /// </summary>
        public static String GetYearQuarter(this DateTime date)
        {
            // Months 1 to 3 make the first quarter; every month after 9 falls to the fourth.
            if (date.Month >= 1 && date.Month <= 3) return $"{date.ToString("yy")}.1";
            if (date.Month >= 4 && date.Month <= 6) return $"{date.ToString("yy")}.2";
            if (date.Month >= 7 && date.Month <= 9) return $"{date.ToString("yy")}.3";

            return $"{date.ToString("yy")}.4";
        }
    }
}
