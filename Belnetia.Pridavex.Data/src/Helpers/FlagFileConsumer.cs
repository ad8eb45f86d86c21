/*
 * Reports whether a flag file is set: true only when the file exists and its first line, read as
 * UTF-8, is exactly "1"; a missing or empty file or any read error gives false.
 */
using System;
using System.IO;
using System.Text;

namespace Belnetia.Pridavex.Data.Helpers
{
    public class FlagFileConsumer
    {
        public bool Consume(string logFileFullName)
        {
            bool consumed = false;
            try
            {
                if (!File.Exists(logFileFullName))
                {
                    return false;
                }

                var lines = System.IO.File.ReadAllLines(logFileFullName, Encoding.UTF8);
                if (lines.Length > 0)
                {
                    consumed = lines[0] == "1";
                }

                return consumed;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
