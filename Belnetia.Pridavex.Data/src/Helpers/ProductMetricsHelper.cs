/*
 * Gathers server and plugin details for selected client partitions from PridavexDatabase, wraps
 * them in an AppMetrics object, serializes it to JSON and posts it to a configured metrics URL.
 * ProcessApplicationMetrics drives the loop and SendProductInformation handles one partition,
 * catching and logging its own errors so a failure does not escape the loop.
 */
using System;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Belnetia.Data;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.RMM.Metrics.Models;

namespace Belnetia.Pridavex.Data.Helpers
{
  public class ProductMetricsHelper
  {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    public ProductMetricsHelper()
    {
    }

    public void ProcessApplicationMetrics()
    {
      // The query filters on partitiontype 'client' and partitionid 1, so only rows for that
      // partition are processed.
      foreach (System.Data.DataRow row in ADOGateway.FillDataTable("select partitionid from dbo.partnerpartitions where partitiontype='client' and partitionid=1").Rows)
      {
        SendProductInformation(row["partitionId"].ToString());
      }
    }

    private static void SendProductInformation(string partitionId)
    {
      try
      {
        var data = new PridavexDatabase();
        var serverInformation = data.GetPridavexServerInfo(partitionId);

        // The plugin lookup needs the server's KServerGuid, so server info must be loaded first;
        // the same guid is sent as CustomerId.
        var pluginInformation = data.GetPridavexPluginInfo(serverInformation.KServerGuid, partitionId);

        var metrics = new AppMetrics
        {
          TokenKey = "1234567890",
          CustomerId = serverInformation.KServerGuid,
          PridavexServerData = serverInformation,
          PridavexPluginData = pluginInformation
        };

        var jSerializer = new JavaScriptSerializer();
        var json = jSerializer.Serialize(metrics);

        var wc = new WebClient
        {
          Encoding = Encoding.UTF8,
          Headers = { { "Content-Type", "application/json" } }
        };
        var url = BelnetiaHelper.GetAppConfigSetting("product-metrics-server-url", @"https://metrics.example/rmm.metrics/api/plugins/createplugininfo", 120);
        // UploadString posts the JSON with the Content-Type header set above; an error response
        // throws and is logged by the catch.
        wc.UploadString(url, json);
        wc.Dispose();
        Logger.Debug("Finish - Upload customer metrics for: PartitionId[{0}]", partitionId);
      }
      catch (Exception ex)
      {
        Logger.Error("*** Failed - Upload customer info - Unable to load license info for: [{0}]: Error[{1}]", partitionId, ex.Message);
      }
    }

    private int GetEncryptedNumber(string num)
    {
      var crypto = new Crypto();
      int result;
      // Null or empty input becomes 0 without decrypting, and a decrypted value that is not an int
      // also yields 0, e.g. "abc" gives 0.
      if (!int.TryParse(!string.IsNullOrEmpty(num) ? crypto.Decrypt(num) : "0", out result))
      {
        result = 0;
      }
      return result;
    }
  }
}
