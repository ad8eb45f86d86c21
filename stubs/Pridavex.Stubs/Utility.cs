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
    }
}
