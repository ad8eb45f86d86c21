namespace Belnetia.Pridavex.Data.Helpers
{
  using System;
  using Belnetia.Pridavex.Data.Models;

  public sealed class ErrorLogUtility
  {
    /// <summary>
    /// Parses a pipe-separated log line whose fields are timestamp, level, caller and line number.
    /// Extra fields are ignored, and any parse failure returns null.
    /// </summary>
    public ErrorLog ConvertToErrorLog(string logLine, decimal serverGuid)
    {
      try
      {
        ErrorLog errorLog = new ErrorLog();
        errorLog.KServerGuid = serverGuid;
        // Empty fields are kept, so each field stays in its own position.
        string[] logSplit = logLine.Split(new[] { "|" }, StringSplitOptions.None);
        for (int index = 0; index < logSplit.Length; index++)
        {
          switch (index)
          {
            case 0:
              {
                var errUtil = new ErrorLogUtility();
                // A timestamp that cannot be read gives -1 rather than throwing.
                var unixTimeStamp = errUtil.ConvertToUnixTimeStampSeconds(logSplit[index]);
                errorLog.UnixTimeStampSeconds = unixTimeStamp;
              }

              break;
            case 1:
              errorLog.Level = logSplit[index];
              break;
            case 2:
              errorLog.Caller = logSplit[index];
              break;
            case 3:
              errorLog.LineNumber = Convert.ToInt32(logSplit[index]);
              break;
          }
        }

        return errorLog;
      }
      catch
      {
        // if we had some problem with parsing the log then just skip it. 
        return null;
      }
    }

    /// <summary>
    /// Converts the KServer Log date-time format to unix time stamp format
    /// </summary>
    /// <param name="logEventTimeStamp">KServer log date-time</param>
    /// <returns>return seconds value</returns>
    public long ConvertToUnixTimeStampSeconds(string logEventTimeStamp)
    {
      // -1 marks a timestamp that is missing or cannot be parsed.
      if(string.IsNullOrEmpty(logEventTimeStamp))
      {
        return -1;
      }

      try
      {
        // Strings without an offset are read as local time and then converted to UTC.
        var utcDateTime = Convert.ToDateTime(logEventTimeStamp).ToUniversalTime();
        DateTimeOffset dateTimeOffset = DateTimeOffset.FromFileTime(utcDateTime.ToFileTimeUtc());

        return dateTimeOffset.ToUnixTimeSeconds();
      }
      catch
      {
        return -1;
      }
    }
  }
}
