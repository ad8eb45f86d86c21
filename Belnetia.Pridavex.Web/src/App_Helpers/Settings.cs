/*
 * Reads typed values from the application's appSettings, where each key is stored as "prefix:key",
 * and exposes a few of them as static read-only fields loaded once when the class is first used.
 * Missing or blank settings come back as the type's default, such as null or false.
 */
using System;
using System.Configuration;
using System.Web.WebPages;
using Microsoft.Ajax.Utilities;

namespace Belnetia.Pridavex.Web.App_Helpers
{
    public static class Settings
    {
       
        public static readonly string Company = GetValue<string>("Company");
        public static readonly string Project = GetValue<string>("Project");
        public static readonly bool EnableTiles = GetValue<bool>("EnableTiles");
        public static readonly bool EnableLoader = GetValue<bool>("EnableLoader");
        public static readonly string CurrentTheme = GetValue<string>("CurrentTheme");
        /// <summary>
        /// Being a const, this is usable as the default argument even though the fields above are
        /// initialized before it.
        /// </summary>
        private const string Prefix = "config";

        public static T GetValue<T>(string key, string prefix = Prefix)
        {
            var fullKey = string.Format("{0}:{1}", prefix, key);
            if (fullKey.IsNullOrWhiteSpace())
            {
                return default(T);
            }
            var value = ConfigurationManager.AppSettings[fullKey];
            if (value.IsNullOrWhiteSpace())
            {
                return default(T);
            }
            if (typeof(T).IsEnum)
            {
                return (T) Enum.Parse(typeof (T), value, true);
            }
            // Lets booleans be written as integers: "1" passes Is<Int32>, becomes 1, and
            // Convert.ChangeType turns that into true, while "0" gives false.
            if (typeof(T) == typeof(Boolean) && value.Is<Int32>())
            {
                return (T)Convert.ChangeType(value.As<Int32>(), typeof(T));
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
