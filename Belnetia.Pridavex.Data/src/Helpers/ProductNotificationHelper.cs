/*
 * Syncs product notifications from a remote service into the belnetia.Notifications table and
 * reads back the ones still to be shown. GetProductNotifications fetches JSON for the partition's
 * server guid, clears the table, then inserts each message, filtering version notices against the
 * installed TelsaTia version. GetNotificationList returns the unexpired, unviewed rows, so it
 * reflects the last sync.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Belnetia.Data;
using NLog;
using Belnetia.RMM.Metrics.Models;
using Belnetia.Pridavex.Model.Domain;
using Newtonsoft.Json;

namespace Belnetia.Pridavex.Data.Helpers
{
  public class ProductNotificationHelper
  {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    public void GetProductNotifications(decimal partitionId)
    {
      try
      {
        var data = new PridavexDatabase();
        var serverInformation = data.GetPridavexServerInfo(partitionId.ToString());

        // UtcNow plus ten seconds is sent as ticks in the tk query parameter, with the server guid
        // as id.
        var time = DateTime.UtcNow;
        time = time.AddSeconds(10);
        var ticks = time.Ticks;
        var id = serverInformation.KServerGuid;

        WebClient wc = new WebClient
        {
          Encoding = Encoding.UTF8,
          Headers = { { "Content-Type", "application/json" } },
          QueryString = { { "id", id.ToString() }, { "tk", ticks.ToString() } }
        };
        // Download and deserialization run before the delete, so if either throws, the stored
        // notifications stay as they were.
        var result = wc.DownloadString(BelnetiaHelper.GetAppConfigSetting("product-notification-server-url", @"https://metrics.example/rmm.metrics/api/notifications/getnotifications", 120));
        var notifications = JsonConvert.DeserializeObject<Notifications>(result);
        wc.Dispose();

        // Every stored notification is removed before re-inserting; if a later insert throws, the
        // table keeps only the messages inserted so far.
        var sql = "delete from belnetia.notifications";
        ADOGateway.ExecuteNonQuery(sql);

        var settingsHelper = new SettingsHelper();
        var telsaTiaInfo = settingsHelper.GetTelsaTiaInfo(partitionId);

        foreach (var n in notifications.Messages)
        {
          var message = n.Message;
          // Messages over 1000 characters are cut to their first 999, e.g. a 1500-character
          // message is stored as 999.
          if (message.Length > 1000)
          {
            message = message.Substring(0,999);
          }

          DbParameter[] parameters =
          {
            ADOGateway.CreateParameter("@keyName", DbType.String, n.KeyName),
            ADOGateway.CreateParameter("@keyValue", DbType.String, n.KeyValue),
            ADOGateway.CreateParameter("@expireDate", DbType.DateTime, n.ExpireDate),
            ADOGateway.CreateParameter("@message", DbType.String, message)
          };

          // The insert is skipped when a row with the same KeyName and Message exists, so a
          // duplicate within one response is stored once.
          sql = @"IF NOT EXISTS(SELECT 1 FROM belnetia.Notifications WHERE KeyName = @keyName AND Message=@message)
	                                BEGIN
		                                INSERT INTO [belnetia].[Notifications] ([KeyName], [keyValue], [ExpireDate], [Message])
		                                VALUES (@keyName, @keyValue, @expireDate, @message)
	                                END";

          // A version notice is stored only when the installed version is lower, e.g. installed
          // 1.2.0 against notified 1.3.0 compares below zero and inserts; an unparsable version
          // throws and ends the sync at the catch.
          if (n.KeyName.ToLower() == "version")
          {
            var currentVersion = Version.Parse(n.KeyValue);
            var pluginVersion = Version.Parse(telsaTiaInfo.Version);
            if (pluginVersion.CompareTo(currentVersion) < 0)
            {
              ADOGateway.ExecuteNonQuery(sql, parameters);
            }
          }
          else
          {
            ADOGateway.ExecuteNonQuery(sql, parameters);
          }
        }
        Logger.Debug("Finish - Get customer notifications");
      }
      catch (Exception ex)
      {
        Logger.Error("*** Failed - Upload customer notifications - Error[{0}]", ex.Message);
      }
    }

    public Notifications GetNotificationList()
    {
      try
      {
        DbParameter[] parameters = { ADOGateway.CreateParameter("@today", DbType.DateTime, DateTime.UtcNow) };

        // Only rows expiring after the current UTC time with viewed=0 are returned; null keyvalue
        // or message become empty strings, and ExpireDate is not copied.
        var notificationsFromDatabase = (from DataRow row in ADOGateway.FillDataTable(@"select keyname, isnull(keyvalue, '') as keyvalue, expiredate, isnull(message, '') as message 
                                from belnetia.notifications where expiredate > @today and viewed=0", parameters).Rows
                select new Notification
                {
                  KeyName = row["keyname"].ToString(),
                  KeyValue = row["keyvalue"].ToString(),
                  Message = row["message"].ToString()
                }).ToList();

        var notifications = new Notifications
        {
          Success = true,
          Messages = notificationsFromDatabase
        };

        return notifications;
      }
      catch (Exception ex)
      {
        // A failure is reported through the returned object with Success false instead of being
        // thrown.
        var logMessage = "[" + MethodBase.GetCurrentMethod().Name + "]: *** Failed - load customer notifications from database - Error[" + ex.Message + "]";
        Logger.Error(logMessage);

        return new Notifications
        {
          Success = false,
          LogMessage = logMessage
        };
      }
    }
  }
}
