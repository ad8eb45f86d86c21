/*
 * Cuts a string into consecutive pieces of at most size characters, with the last piece holding
 * the remainder; "abcdefg" with size 3 gives "abc", "def" and "g", and an empty string gives an
 * empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnetia.Pridavex.Data.Helpers
{
    public static class StringExtensions
    {
        public static string[] Split(this string str, int size)
        {
            List<string> chunks = new List<string>();
            for (int start = 0; start < str.Length; start += size)
            {
                chunks.Add(str.Substring(start, Math.Min(size, str.Length - start)));
            }
            return chunks.ToArray();
        }
    }
}
