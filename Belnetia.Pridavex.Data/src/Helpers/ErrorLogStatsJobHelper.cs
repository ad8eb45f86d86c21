/*
 * Reads the KServer log under the platform root, converts each line to an ErrorLog with
 * ErrorLogUtility, and keeps the entries from the last 24 hours. It then posts them, tagged with
 * this server's guid, to a configured URL as one JSON AddErrorRequestPayload.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Text;
  using System.Web.Script.Serialization;
  using Belnetia.Pridavex.Data.Models;
  using global::Pridavex.Commons.Utility.Paths;

  /// <summary>
  /// Sends the error-log statistics of one server: the lines of the last day in the KServer's log
  /// (&lt;host folder&gt;\Logs\KServer.log), read by ErrorLogUtility, posted to the metrics server as one AddErrorRequestPayload.
  /// </summary>
  public class ErrorLogStatsJobHelper
  {
    private readonly decimal _kServerGuid;

    public ErrorLogStatsJobHelper(decimal kServerGuid)
    {
      _kServerGuid = kServerGuid;
    }

    public void Execute()
    {
      var logFile = Path.Combine(PridavexPaths.GetPathPridavexRoot(), @"Logs\KServer.log");
      // No log file means nothing is posted, not even an empty payload.
      if (!File.Exists(logFile))
      {
        return;
      }

      // The cutoff is in Unix seconds, matching UnixTimeStampSeconds, so an entry exactly one day
      // old is still kept.
      var since = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
      var utility = new ErrorLogUtility();
      var errorLogs = new List<ErrorLog>();
      foreach (var line in File.ReadAllLines(logFile, Encoding.UTF8))
      {
        // Lines that yield null are skipped.
        var errorLog = utility.ConvertToErrorLog(line, _kServerGuid);
        if (errorLog != null && errorLog.UnixTimeStampSeconds >= since)
        {
          errorLogs.Add(errorLog);
        }
      }

      // Once the file exists, the payload is posted even when no entry passed the filter.
      using (var wc = new WebClient { Encoding = Encoding.UTF8, Headers = { { "Content-Type", "application/json" } } })
      {
        var url = BelnetiaHelper.GetAppConfigSetting("product-errorlog-server-url", @"https://metrics.example/rmm.metrics/api/errorlogs/adderrors", 120);
        wc.UploadString(url, new JavaScriptSerializer().Serialize(new AddErrorRequestPayload(errorLogs)));
      }
    }
  }
}
