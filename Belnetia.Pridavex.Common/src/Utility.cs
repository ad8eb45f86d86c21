/*
 * Converts between DateTime and Unix seconds and parses date strings into nullable DateTime
 * values.
 */
using System;
using System.Security.Cryptography;

namespace Belnetia.Pridavex.Common
{
    public static class Utility
    {
        public static long ToUnixTimeUtc(DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // ToUniversalTime treats an Unspecified date as local before the epoch is subtracted.
            // Convert.ToInt64 rounds fractional seconds to the nearest value, ties to even,
            // instead of truncating.
            return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
        }

        public static long ToUnixTime(this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
            // DateTime subtraction ignores Kind, so the result counts seconds between the date's
            // clock reading and 1970-01-01 00:00 with no time zone conversion.
            return Convert.ToInt64((date - epoch).TotalSeconds);
        }

        public static DateTime FromUnixTime(this long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The result has Utc kind.
            return epoch.AddSeconds(unixTime);
        }

        public static DateTime? CreateDateTime(string date)
        {
            DateTime dateValue;
            // Parses with the current culture; null input or unparseable text returns null rather
            // than throwing.
            if (DateTime.TryParse(date, out dateValue))
            {
                return dateValue;
            }
            return null;
        }
    }
}
