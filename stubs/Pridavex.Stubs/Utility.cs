// Stand-in for the host vendor's Pridavex.Commons.Utility.Util: only the members the plug-in calls.
using System;

namespace Pridavex.Commons.Utility
{
    public static class Util
    {
        /// <summary>A date and time as the host shows it: the current culture's general form.</summary>
        public static string DateTimeToDisplayStr(this DateTime dateTime)
        {
            return dateTime.ToString("G");
        }

        private static readonly Random Random = new Random();

        /// <summary>A random number of the given count of decimal digits (the first not 0), as text.</summary>
        public static string GenerateRandomNumber(int digits)
        {
            var chars = new char[digits];
            lock (Random)
            {
                for (var i = 0; i < digits; i++)
                {
                    chars[i] = (char)('0' + (i == 0 ? Random.Next(1, 10) : Random.Next(10)));
                }
            }
            return new string(chars);
        }
    }
}
