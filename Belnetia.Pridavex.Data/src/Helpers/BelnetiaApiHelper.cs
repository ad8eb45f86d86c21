/*
 * Connects each partition to the Belnetia console API and mirrors what the console reports into
 * the database. The setup tests and the SSO link first get a token, through GetToken for client
 * credentials or SessionManager for the console user. GetSites and the status read call ApiRequest
 * with the partition id and a path. For one client, GetClientEndpoint joins the client to its site
 * and computer name and asks the console for the matching active endpoint; the result feeds an
 * upsert into belnetia.ClientStatus or de-duplicated inserts into belnetia.ThreatHistory. The two
 * Process…Task methods repeat these reads over the installed clients of each API-enabled
 * partition.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Model.API;
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Data.Helpers
{
    /// <summary>
    /// The console API client: sites of the partition's console (GSM) key, credential and SSO tests, the SSO
    /// link, and each installed client's status and threats, stored in belnetia.ClientStatus and
    /// belnetia.ThreatHistory. An endpoint is found on the console by the agent's computer name.
    /// </summary>
    public class BelnetiaApiHelper
    {
        /// <summary>
        /// Shared by all instances; the catch blocks that log pass the method name, taken by
        /// reflection, as the first argument.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>Data status of a client whose status came from the console, and of one the console doesn't know.</summary>
        public const int DataStatus_ApiOk = 200;
        /// <summary>
        /// Written to belnetia.ClientStatus.DataStatus; EndpointRemediationHelper reads that column
        /// back, with 0 when a client has no status row.
        /// </summary>
        public const int DataStatus_ApiError = 201;

        public SitesList GetSites(AdminSessionInfo authInfo)
        {
            return GetSites(authInfo.PartitionId);
        }

        /// <summary>The console's sites of the partition's GSM key; null when there is no key or the call fails.</summary>
        public SitesList GetSites(decimal partitionId)
        {
            try
            {
                // The GSM key comes from the partition's saved settings; with an empty key there
                // is nothing to list, so null is returned without a call.
                var gsmKey = new SettingsHelper().GetGsmKey(partitionId);
                if (string.IsNullOrEmpty(gsmKey))
                {
                    return null;
                }
                // Path example: key ABC gives service/api/console/gsm/ABC/sites; no token is
                // passed here, only the partition id.
                return JsonConvert.DeserializeObject<SitesList>(new ApiRequest().RunUnityGet(partitionId, $"service/api/console/gsm/{gsmKey}/sites"));
            }
            catch (Exception ex)
            {
                // Any failure ends up here, whether from the settings read, the request or the
                // JSON, and callers get the same null as for a missing key.
                Logger.Error("[{0}]: Failed to get sites for partition[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, partitionId, ex.Message);
                return null;
            }
        }

        /// <summary>Succeeds when the console gives a token for these client and user credentials.</summary>
        public ResultInfo TestBelnetiaApiSettings(decimal partitionId, PortalApiSettings settings)
        {
            // GetToken returns null on any failure, so an unreachable console is reported with the
            // same invalid-credentials message as a wrong password.
            var token = GetToken(partitionId, settings);
            return string.IsNullOrEmpty(token)
                ? new ResultInfo { Success = false, LogMessage = "Invalid API credentials." }
                : new ResultInfo { Success = true, LogMessage = "API credentials are valid." };
        }

        /// <summary>Succeeds when these credentials get a token and the console lists the sites of their GSM key.</summary>
        public ResultInfo TestBelnetiaApiGsmKey(decimal partitionId, PortalApiSettings settings)
        {
            var token = GetToken(partitionId, settings);
            if (string.IsNullOrEmpty(token))
            {
                return new ResultInfo { Success = false, LogMessage = "Invalid API credentials." };
            }
            try
            {
                // Uses the GSM key and the fresh token of the settings under test rather than the
                // partition's stored ones, so unsaved settings can be checked.
                var sites = JsonConvert.DeserializeObject<SitesList>(new ApiRequest().RunUnityGet($"service/api/console/gsm/{settings.GsmKey}/sites", token));
                // A body that deserializes to null gives Success false and a message with an empty
                // count.
                return new ResultInfo { Success = sites != null, LogMessage = $"GSM key has {sites?.TotalCount} sites." };
            }
            catch (Exception ex)
            {
                // A failure here is reported as a bad key, since the credentials already produced
                // a token.
                return new ResultInfo { Success = false, LogMessage = $"Invalid GSM key. Error[{ex.Message}]" };
            }
        }

        /// <summary>Succeeds when the console gives a token for the admin's console user with the partition's client.</summary>
        public ResultInfo TestBelnetiaSsoSettings(decimal partitionId, PortalSsoSettings ssoSettings)
        {
            var token = new SessionManager().GetGsmAdminAuthToken(partitionId, ssoSettings);
            return string.IsNullOrEmpty(token.AccessToken)
                ? new ResultInfo { Success = false, LogMessage = "Invalid console credentials." }
                : new ResultInfo { Success = true, LogMessage = "Console credentials are valid." };
        }

        /// <summary>The console's sign-on link for the admin's console user.</summary>
        public PortalSsoLinkInfo GetBelnetiaSsoLink(decimal partitionId, PortalSsoSettings ssoSettings)
        {
            // Preset so that every return, failures included, carries the user name, and the
            // console URL stays empty unless the console supplies one.
            var link = new PortalSsoLinkInfo { ApiEnabled = true, IsSsoConfigured = true, userName = ssoSettings.UserName, WebConsoleUrl = "" };
            try
            {
                var token = new SessionManager().GetGsmAdminAuthToken(partitionId, ssoSettings);
                if (string.IsNullOrEmpty(token.AccessToken))
                {
                    link.Success = false;
                    link.LogMessage = "SSOLoginFailed";
                    link.UserMessage = "The Belnetia Console Single Sign On Credentials were refused.";
                    return link;
                }
                // The key comes from the partition's saved settings, not from ssoSettings, and
                // stays on the link even if the call below fails.
                link.GSMKeyCode = new SettingsHelper().GetGsmKey(partitionId);
                var console = JsonConvert.DeserializeObject<PortalSsoLinkInfo>(new ApiRequest().RunUnityGet($"service/api/console/gsm/{link.GSMKeyCode}/sso", token.AccessToken));
                // Only the URL is taken from the console's reply; the other link fields keep the
                // values set above.
                link.WebConsoleUrl = console.WebConsoleUrl;
                return link;
            }
            catch (Exception ex)
            {
                // Exceptions come back as a failed link carrying the exception message instead of
                // being rethrown. This includes the one raised by a reply that deserializes to
                // null.
                link.Success = false;
                link.LogMessage = ex.Message;
                return link;
            }
        }

        /// <summary>
        /// Reads the client's endpoint from the console and stores its status in belnetia.ClientStatus (data status
        /// 200); a client the console doesn't know gets data status 201.
        /// </summary>
        public ResultInfo GetCurrentClientStatusApi(string clientId, decimal partitionId)
        {
            try
            {
                // The key and site id come back through out parameters so the detail call below
                // addresses the same site.
                var endpoint = GetClientEndpoint(clientId, partitionId, out var gsmKey, out var siteId);
                if (endpoint == null)
                {
                    // Only this branch writes 201; an exception later in the method goes to the
                    // catch block and leaves the stored data status as it was.
                    BelnetiaHelper.SetDataStatus(clientId, DataStatus_ApiError, partitionId);
                    return new ResultInfo { Success = false, CallStack = $"No endpoint on the console for agent[{clientId}]" };
                }

                // The full endpoint is fetched by the id the search returned; if any section read
                // below is null, the exception lands in the catch and nothing is stored.
                var e = JsonConvert.DeserializeObject<Endpoint>(new ApiRequest().RunUnityGet(partitionId, $"service/api/console/gsm/{gsmKey}/sites/{siteId}/endpoints/{endpoint.EndpointId}"));
                // Each Column entry names a belnetia.ClientStatus column and its value. This list
                // alone decides which columns the insert and update touch, so a new column needs
                // one entry here and a matching table column.
                var parameters = new List<DbParameter>
                {
                    Column("DaysRemaining", DbType.Int32, e.ExtendedInfo.DaysRemaining),
                    Column("ExpirationDate", DbType.DateTime, e.ExtendedInfo.ExpirationDate),
                    Column("IsExpired", DbType.Int32, e.ExtendedInfo.IsExpired),
                    Column("ProtectionEnabled", DbType.Int32, e.EnabledFeatures.ProtectionEnabled),
                    Column("IDShieldEnabled", DbType.Int32, e.EnabledFeatures.IDShieldEnabled),
                    Column("PhishingShieldEnabled", DbType.Int32, e.EnabledFeatures.PhishingShieldEnabled),
                    Column("WebThreatShieldEnabled", DbType.Int32, e.EnabledFeatures.WebThreatShieldEnabled),
                    Column("RootkitShieldEnabled", DbType.Int32, e.EnabledFeatures.RootkitShieldEnabled),
                    Column("USBShieldEnabled", DbType.Int32, e.EnabledFeatures.USBShieldEnabled),
                    Column("OfflineShieldEnabled", DbType.Int32, e.EnabledFeatures.OfflineShieldEnabled),
                    Column("FirewallEnabled", DbType.Int32, e.EnabledFeatures.FirewallEnabled),
                    Column("RemediationEnabled", DbType.Int32, e.ExtendedInfo.RemediationEnabled),
                    Column("LastScan", DbType.DateTime, e.TimesAndStats.LastScan),
                    Column("LastScanDuration", DbType.Int32, e.TimesAndStats.LastScanDuration),
                    Column("LastScanCount", DbType.Int32, e.TimesAndStats.LastScanCount),
                    Column("ScanCount", DbType.Int32, e.TimesAndStats.ScanCount),
                    Column("ThreatsRemoved", DbType.Int32, e.TimesAndStats.ThreatsRemoved),
                    Column("ActiveThreats", DbType.Int32, e.BasicInfo.ActiveThreats),
                    Column("ScheduledScansEnabled", DbType.Int32, e.Scheduling.ScheduledScansEnabled),
                    Column("ScheduledScanTime", DbType.String, e.Scheduling.ScheduledScanTime),
                    Column("WasJustInfected", DbType.Int32, e.ExtendedInfo.WasJustInfected),
                    Column("Infected", DbType.Int32, e.BasicInfo.Infected),
                    Column("ThreatBlocked", DbType.Int32, e.ExtendedInfo.ThreatBlocked),
                    Column("AttentionRequired", DbType.Int32, e.BasicInfo.AttentionRequired),
                    Column("UpdateTime", DbType.DateTime, e.BasicInfo.StatusRefreshTime),
                    Column("InternalIP", DbType.String, e.OSAndVersions.InternalIP),
                    Column("HostName", DbType.String, e.HostName),
                    Column("Version", DbType.String, e.BasicInfo.Version),
                    Column("Managed", DbType.Int32, e.BasicInfo.Managed),
                    Column("PolicyId", DbType.String, endpoint.PolicyId),
                    Column("PolicyName", DbType.String, endpoint.PolicyName),
                    Column("LatestThreat", DbType.String, e.ExtendedInfo.LatestThreatInfo),
                    Column("LastDeepScan", DbType.DateTime, e.TimesAndStats.LastDeepScan),
                    Column("DataStatus", DbType.Int32, DataStatus_ApiOk),
                };
                // Column names are the parameter names without the @. For example, @DaysRemaining
                // becomes DaysRemaining, which gives INSERT (…, DaysRemaining) VALUES (…,
                // @DaysRemaining) and an UPDATE with DaysRemaining=@DaysRemaining.
                var columns = parameters.Select(c => c.ParameterName.Substring(1)).ToList();
                // Added after the column list is taken, so ClientId is used only as the key and
                // never enters the SET list; a non-numeric clientId throws here and is caught
                // below.
                parameters.Add(ADOGateway.CreateParameter("@clientId", DbType.Decimal, Convert.ToDecimal(clientId)));
                // Upsert on ClientId: a new row gets a fresh Id, and both branches stamp EventDate
                // with the database's UTC clock rather than with a console time.
                ADOGateway.ExecuteNonQuery($@"IF NOT EXISTS (SELECT 1 FROM belnetia.ClientStatus WHERE ClientId=@clientId)
BEGIN
    INSERT INTO belnetia.ClientStatus (Id, ClientId, EventDate, {string.Join(", ", columns)})
    VALUES (NEWID(), @clientId, GETUTCDATE(), {string.Join(", ", columns.Select(k => "@" + k))})
END
ELSE
BEGIN
    UPDATE belnetia.ClientStatus SET EventDate=GETUTCDATE(), {string.Join(", ", columns.Select(k => k + "=@" + k))} WHERE ClientId=@clientId
END", parameters.ToArray());

                return new ResultInfo { Success = true, LogMessage = $"Stored the status of agent[{clientId}]" };
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to get status for agent[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, clientId, ex.Message);
                return new ResultInfo { Success = false, CallStack = ex.Message };
            }
        }

        /// <summary>Reads the threats of the client's endpoint of the last days from the console and stores the new ones.</summary>
        public ResultInfo GetCurrentClientThreatsApi(string clientId, decimal partitionId, int days)
        {
            try
            {
                // Unlike the status read, a missing endpoint here leaves the client's data status
                // unchanged.
                var endpoint = GetClientEndpoint(clientId, partitionId, out var gsmKey, out var siteId);
                if (endpoint == null)
                {
                    return new ResultInfo { Success = false, CallStack = $"No endpoint on the console for agent[{clientId}]" };
                }

                IList<ThreatHistory> threats = new List<ThreatHistory>();
                // The threat helper fills the list in place through ref, and days is passed on as
                // given.
                new ThreatHistoryApiHelper().GetEndpointThreatHistories(ref threats, gsmKey, siteId, endpoint.EndpointId, partitionId, days, 1);
                // Count runs StoreThreat on every threat, so it both writes and tallies. Threats
                // already stored count in the total but not in stored: 5 read with 2 already known
                // gives "Stored 3 of 5".
                var stored = threats.Count(t => StoreThreat(clientId, t));
                return new ResultInfo { Success = true, LogMessage = $"Stored {stored} of {threats.Count} threats of agent[{clientId}]" };
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to get threats for agent[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, clientId, ex.Message);
                return new ResultInfo { Success = false, CallStack = ex.Message };
            }
        }

        /// <summary>Stores the console's policy of the endpoint on the partition's clients with its host name.</summary>
        public void UpdateEndpointPolicy(EndpointSummary endpoint, decimal partitionId)
        {
            // Matches by host name across all of the partition's clients, so every client with
            // that name gets the policy; when no name matches, nothing changes.
            ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.ClientStatus SET PolicyId=@policyId, PolicyName=@policyName
WHERE ClientId IN (SELECT Id FROM belnetia.Clients WHERE PartitionId=@partitionId) AND HostName=@hostName", new[]
            {
                ADOGateway.CreateParameter("@policyId", DbType.String, endpoint.PolicyId),
                ADOGateway.CreateParameter("@policyName", DbType.String, endpoint.PolicyName),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                ADOGateway.CreateParameter("@hostName", DbType.String, endpoint.HostName),
            });
        }

        /// <summary>Status pass: the console status of every installed client of the partitions with the API on.</summary>
        public void ProcessBelnetiaUnityApiStatusTask()
        {
            foreach (var partitionId in GetApiPartitions())
            {
                // GetCurrentClientStatusApi catches its own errors, so one failing client does not
                // stop the pass.
                foreach (DataRow row in GetInstalledClients(partitionId).Rows)
                {
                    GetCurrentClientStatusApi(row["Id"].ToString(), partitionId);
                }
                // Stamped after the partition's clients are processed, whatever their outcome; an
                // exception from the queries themselves propagates and leaves the stamp unwritten.
                ADOGateway.ExecuteNonQuery("UPDATE belnetia.PortalApiSettings SET ApiLastStatusCall=GETUTCDATE() WHERE PartitionId=@partitionId",
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId));
            }
        }

        /// <summary>Threat pass: the last day's threats of every site of the partitions with the API on, stored for the installed client of each endpoint.</summary>
        public void ProcessBelnetiaUnityApiThreatTask()
        {
            foreach (var partitionId in GetApiPartitions())
            {
                var gsmKey = new SettingsHelper().GetGsmKey(partitionId);
                // Maps computer name to client id, ignoring case. When several installed clients
                // share a name, the first row's id wins, and a NULL name becomes the empty key.
                var clients = GetInstalledClients(partitionId).Rows.Cast<DataRow>()
                    .GroupBy(r => r["computerName"].ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()["Id"].ToString(), StringComparer.OrdinalIgnoreCase);
                // A null site list is treated as empty, so the partition is passed over without
                // error.
                foreach (var siteId in new PortalInfoHelper().GetSiteIdList(partitionId) ?? new List<string>())
                {
                    IList<ThreatHistory> threats = new List<ThreatHistory>();
                    // The start is now minus one day, formatted with the "u" pattern (yyyy-MM-dd
                    // HH:mm:ssZ). There is no try/catch in this pass, so an exception from one
                    // site call ends the whole pass.
                    new ThreatHistoryApiHelper().GetThreatHistories(ref threats, gsmKey, siteId, partitionId, DateTime.UtcNow.AddDays(-1).ToString("u"), 1);
                    // Threats whose host name matches no installed client of the partition are
                    // dropped, and StoreThreat skips rows already stored with the same client,
                    // time and file.
                    foreach (var threat in threats.Where(t => t.HostName != null && clients.ContainsKey(t.HostName)))
                    {
                        StoreThreat(clients[threat.HostName], threat);
                    }
                }
            }
        }

        /// <summary>A status column's value as a parameter named after it; flags are stored as 1 or 0.</summary>
        private static DbParameter Column(string name, DbType type, object value)
        {
            // A bool? with a value arrives boxed as bool and is mapped the same way, while null
            // becomes DBNull.Value so the column is written as NULL.
            return ADOGateway.CreateParameter("@" + name, type, value is bool b ? (b ? 1 : 0) : value ?? DBNull.Value);
        }

        private string GetToken(decimal partitionId, PortalApiSettings settings)
        {
            try
            {
                // Form-encoded password-grant body. Null fields are sent as empty strings and
                // every value is escaped, so an & or = inside a password cannot split the body.
                string postData = $"Client_id={Uri.EscapeDataString(settings.ClientId ?? "")}&Client_secret={Uri.EscapeDataString(settings.ClientSecret ?? "")}" +
                                  $"&Username={Uri.EscapeDataString(settings.UserName ?? "")}&Password={Uri.EscapeDataString(settings.Password ?? "")}&grant_type=password&scope=*";
                return JsonConvert.DeserializeObject<AuthToken>(new ApiRequest().RunUnityPost(partitionId, "/auth/token", postData)).AccessToken;
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to authenticate client[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, settings.ClientId, ex.Message);
                return null;
            }
        }

        /// <summary>The console's endpoint of the agent, found in the agent's site by its computer name.</summary>
        private EndpointSummary GetClientEndpoint(string clientId, decimal partitionId, out string gsmKey, out string siteId)
        {
            // Assigned before the lookup, so both out parameters are set even when the client has
            // no row.
            gsmKey = new SettingsHelper().GetGsmKey(partitionId);
            // These are inner joins: a client without a PortalInfo or userIpInfo row gives no row,
            // and then the site id and host name below are null.
            var row = ADOGateway.FillDataTable(@"SELECT pi.SiteId, ip.computerName FROM belnetia.Clients cl
JOIN belnetia.PortalInfo pi ON pi.Id=cl.PortalId
JOIN dbo.userIpInfo ip ON ip.agentGuid=cl.Id
WHERE cl.Id=@agentGuid", ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId))).Rows.Cast<DataRow>().FirstOrDefault();
            siteId = row?["SiteId"].ToString();
            // Searches among active endpoints by the agent's computer name; the client id is
            // passed along as well.
            var query = new NameValueCollection { { "hostName", row?["computerName"].ToString() }, { "type", "active" } };
            return new EndpointManagementApiHelper().GetEndpointInformation(gsmKey, siteId, clientId, partitionId, query);
        }

        private static bool StoreThreat(string clientId, ThreatHistory threat)
        {
            // LastSeen wins over FirstSeen, so a threat seen again later carries a new event time
            // and is stored as another row, since the de-duplication key includes EventTime.
            return StoreThreat(Convert.ToDecimal(clientId), threat.LastSeen ?? threat.FirstSeen, threat.FileName, threat.MalwareGroup);
        }

        /// <summary>Stores one threat of the client in belnetia.ThreatHistory unless it is there already; true when stored.</summary>
        public static bool StoreThreat(decimal clientId, DateTime? eventTime, string fileName, string infection)
        {
            // The key is client, event time and file name, and Infection is not compared, so the
            // same file at the same time under another infection name is not stored. The result is
            // true only when the insert reports an affected row.
            return ADOGateway.ExecuteNonQuery(@"IF NOT EXISTS (SELECT 1 FROM belnetia.ThreatHistory WHERE ClientId=@clientId AND EventTime=@eventTime AND FileName=@fileName)
BEGIN
    INSERT INTO belnetia.ThreatHistory (Id, ClientId, EventTime, FileName, Infection) VALUES (NEWID(), @clientId, @eventTime, @fileName, @infection)
END", new[]
            {
                ADOGateway.CreateParameter("@clientId", DbType.Decimal, clientId),
                ADOGateway.CreateParameter("@eventTime", DbType.DateTime, eventTime),
                ADOGateway.CreateParameter("@fileName", DbType.String, fileName),
                ADOGateway.CreateParameter("@infection", DbType.String, infection),
            }) > 0;
        }

        private static IEnumerable<decimal> GetApiPartitions()
        {
            // ToList reads the table once, before the callers start their per-partition work.
            return ADOGateway.FillDataTable("SELECT PartitionId FROM belnetia.PortalApiSettings WHERE ApiEnabled=1")
                .Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["PartitionId"])).ToList();
        }

        private static DataTable GetInstalledClients(decimal partitionId)
        {
            // Returns only clients with StatusId 2 that also have a userIpInfo row, because of the
            // inner join; computerName may still be NULL.
            return ADOGateway.FillDataTable(@"SELECT cl.Id, ip.computerName FROM belnetia.Clients cl JOIN dbo.userIpInfo ip ON ip.agentGuid=cl.Id
WHERE cl.StatusId=2 AND cl.PartitionId=@partitionId", ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId));
        }
    }
}
