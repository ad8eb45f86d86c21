using System;

namespace Belnetia.Pridavex.Api.Helpers
{
    public static class ByteConverter
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>A byte count in the largest unit (of 1024) that keeps it at 1 or more, e.g. 1536 gives "1.5 KB".</summary>
        public static string ToPrettySize(long size, int decimals)
        {
            var unit = 0;
            double value = size;
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return Math.Round(value, decimals) + " " + Units[unit];
        }
    }
}
