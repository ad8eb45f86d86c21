/*
 * Adds a string extension that strips comment markers and common SQL keywords from a value, with
 * two private helpers that wrap Regex.Replace. Any change to the input is logged as an error along
 * with the original text.
 */
using System.Text.RegularExpressions;
using NLog;

namespace Belnetia.Pridavex.Common
{
    public static class SqlUtility
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null comes back as null. The three passes run in order: runs of two or more hyphens
        /// collapse to one, every '*' and '/' is removed, and a keyword preceded by ';' or
        /// whitespace and followed by whitespace is removed case-insensitively together with those
        /// surrounding characters. Example: "a; drop table x" becomes "atable x".
        /// </summary>
        public static string SqlSanitize(this string stringValue)
        {
            if (stringValue == null)
            {
                return stringValue;
            }
            var cleanString = stringValue
                    .RegexReplace("-{2,}", "-")
                    .RegexReplace("[*/]+", string.Empty)
                    .RegexReplace("(;|\\s)(exec|execute|select|insert|update|delete|create|alter|drop|rename|truncate|backup|restore)\\s", string.Empty, RegexOptions.IgnoreCase);

            // Logs only when a pass changed something, using the original value.
            if (!cleanString.Equals(stringValue))
            {
                Logger.Error("SqlInjection - Alarm.  Sql[{0}]", stringValue);
            }

            return cleanString;
        }

        private static string RegexReplace(this string stringValue, string matchPattern, string toReplaceWith)
        {
            return Regex.Replace(stringValue, matchPattern, toReplaceWith);
        }

        private static string RegexReplace(this string stringValue, string matchPattern, string toReplaceWith, RegexOptions regexOptions)
        {
            return Regex.Replace(stringValue, matchPattern, toReplaceWith, regexOptions);
        }
    }
}
