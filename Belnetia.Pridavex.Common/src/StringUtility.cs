/*
 * String extensions for compacting HTML text, cutting a string to a maximum length, and converting
 * mixed line breaks to one form.
 */
using System;
using System.Text.RegularExpressions;

namespace Belnetia.Pridavex.Common
{
    public static class StringUtility
    {
        /// <summary>
        /// Returns null for null. Otherwise it removes tabs and platform newlines, collapses
        /// whitespace runs, removes whitespace between adjacent tags, drops comments, and trims
        /// spaces around '=', ':' and ';'. Example: "&lt;a href = 'x'&gt; &lt;b&gt;" becomes "&lt;a
        /// href='x'&gt;&lt;b&gt;". The last pass also changes text content, so "a : b" becomes
        /// "a:b".
        /// </summary>
        public static string HtmlMinify(this string stringValue)
        {
            if (stringValue == null)
            {
                return stringValue;
            }
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                stringValue.Replace("\t", string.Empty).Replace(Environment.NewLine, string.Empty),
                        @"\s+", " "),
                    @"\s*\n\s*", "\n"),
                @"\s*\>\s*\<\s*", "><"),
            @"<!--(.*?)-->", ""),
            @"\s*([=:;])\s*", "$1");
        }

        /// <summary>
        ///     Truncate a string if required
        /// </summary>
        /// <param name="ths">The current string</param>
        /// <param name="length">The max length of the string</param>
        /// <returns>the truncated string</returns>
        public static string Truncate(this string ths, int length)
        {
            // A null string throws NullReferenceException here. A negative length on a non-empty
            // string reaches Substring and throws ArgumentOutOfRangeException. Example: ("hello",
            // 3) gives "hel".
            if (ths.Length <= length)
            {
                return ths;
            }
            return ths.Substring(0, length);
        }

        public static string NormalizeLineBreaks(string ths, string lineBreak = "\n")
        {
            // CRLF is replaced first so that it becomes one break and not two. Example:
            // "a\r\nb\rc" becomes "a\nb\nc".
            var replaceText = ths.Replace("\r\n", "\n").Replace("\n\r", "\n").Replace("\r", "\n");
            if (lineBreak != "\n")
                replaceText = replaceText.Replace("\n", lineBreak);
            return replaceText;
        }
    }
}
