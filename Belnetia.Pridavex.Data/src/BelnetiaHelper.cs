/*
 * Reads agents and client status through ADOGateway, shapes them into result objects for the UI,
 * and queues per-OS agent scripts that install, query, scan or remove the endpoint client.
 * Interactive methods take an AdminSessionInfo and get their agents either from an explicit comma
 * list or from the session's saved filters minus exclusions. Background methods (auto-install,
 * install check, threat seed, health checks and remediation) walk belnetia.clients and the
 * wrTempData work queue, and they delete each queue row whether or not handling it succeeded.
 * Script scheduling goes through RunBelnetiaScriptNow or StaggerBelnetiaScript, which skip an
 * agent that already has an assignment row for that script. Most public methods catch and log
 * their exceptions, and those returning result objects report failure with Success = false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.DynamicScript;
using Newtonsoft.Json;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Data.SqlQueries;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Model.DTO;
using System.Runtime.Caching;
using System.Configuration;

namespace Belnetia.Pridavex.Data
{
    /// <summary>
    /// The instance methods keep no fields of their own, so creating a new instance per call
    /// behaves the same as sharing one. The static members share only the class logger and the
    /// process-wide MemoryCache.
    /// </summary>
    public class BelnetiaHelper
    {
        /// <summary>
        /// One logger serves the whole class. Catch blocks log through it, mostly with ex.Message
        /// alone, so a stack trace appears only from the second GetBelnetiaEndpointStatus overload,
        /// which logs the whole exception.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These constants are compared against values returned by PridavexHelper.GetEndpointOsType
        /// and ParseOsType. Some callers use exact switch matches and others use lower-cased
        /// Contains checks, so both spellings have to stay in step with what those helpers return.
        /// </summary>
        public const string OsType_Windows = "windows";
        public const string OsType_MacOs = "mac os";

        #region AppConfig

        /// <summary>
        /// Gets an appconfig setting once per cacheExpirationInMinutes. Otherwise, returns the cached value.
        /// </summary>
        /// <param name="key">Key for the appconfig setting.</param>
        /// <param name="defaultVal">Value to return if the value from config is null, or upon error.</param>
        /// <param name="cacheExpirationInMinutes">Length of time in minutes to cache the setting. Min 1.</param>
        /// <returns></returns>
        public static string GetAppConfigSetting(string key, string defaultVal, double cacheExpirationInMinutes = 120)
        {
            try
            {
                // Prefixing the key with the method name keeps these entries apart from other
                // users of MemoryCache.Default. For example, key "Timeout" is cached as
                // "GetAppConfigSetting:Timeout".
                var cacheKey = $"{nameof(GetAppConfigSetting)}:{key}";
                string val = MemoryCache.Default.Get(cacheKey) as string;
                if (val == null)
                {
                    // ReSharper disable once AssignNullToNotNullAttribute
                    Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

                    // A missing key makes the indexer return null, and .Value then throws. The
                    // catch below returns defaultVal without caching it, so the file is opened
                    // again on every call for that key.
                    val = config.AppSettings.Settings[key].Value;
                    // An empty value also falls back to defaultVal, and that fallback is what gets
                    // cached. A later edit to the file is therefore seen only after the entry
                    // expires.
                    val = !string.IsNullOrEmpty(val) ? val : defaultVal;

                    // Expiry is absolute. With the default of 120, the entry lives two hours from
                    // the first read, however often it is used in between.
                    MemoryCache.Default.Set(cacheKey, val, DateTimeOffset.Now.AddMinutes(cacheExpirationInMinutes));
                }
                return val;
            }
            catch (Exception)
            {
                return defaultVal;
            }

        }
        #endregion AppConfig

        #region Agent Info
        /// <summary>
        /// This overload is for callers that hold only the session. It reloads the saved view,
        /// group and machine-name filters for the session id and delegates to the paged overload
        /// below.
        /// </summary>
        public WRAgentListResult GetFilteredAgents(AdminSessionInfo userInfo, int draw,
            int start = 0, int limit = 100, string sortingProperty = "DisplayName", string sortingDir = "ASC")
        {
            var rSession = RSessionHelper.GetRSession(userInfo, userInfo.AdminId);

            var sessionHelper = new SessionHelper();
            // decimal.Parse runs outside any try block, so a non-numeric SessionId throws to the
            // caller instead of producing a failed result.
            var session = sessionHelper.GetAppSession(decimal.Parse(userInfo.SessionId));

            var pridavexHelper = new PridavexHelper();
            // The group filter is resolved to a group or organisation GUID, in string form, before
            // it reaches the query helper.
            var groupId = pridavexHelper.GetGroupOrOrgGuid(userInfo.PartitionId, session.GroupIdFilter).ToString();

            return GetFilteredAgents(userInfo, session.ViewIdFilter, groupId, session.MachineIdFilter, draw, start, limit, sortingProperty, sortingDir);
        }

        /// <summary>
        /// Loads every agent that matches the filters, then sorts and pages in memory. Because the
        /// whole filtered set is materialised, recordsTotal and recordsFiltered are both that
        /// count, and draw is echoed back unchanged. On failure it returns Success = false with the
        /// SQL text in LogMessage and the exception message in UserMessage.
        /// </summary>
        public WRAgentListResult GetFilteredAgents(AdminSessionInfo userInfo,
           decimal view, string group, string name, int draw, int start = 0, int limit = 100, string sortingProperty = "DisplayName", string sortingDir = "ASC")
        {
            // The query is built before the try block so the catch can still report query.Query.
            // An exception thrown by Select itself therefore escapes to the caller.
            var query = ClientQueryHelper.Select(name, view, group, userInfo.PartitionId, userInfo.ScopeName);

            try
            {
                var sh = new SettingsHelper();
                // The API setting is read once per call and copied onto every row. It also decides
                // how the Managed column sorts below.
                var apiEnabled = sh.IsUnityApiEnabled(userInfo.PartitionId);

                // Each row becomes one WR_Agent. Null dates become 0 instead of a Unix time. The
                // six counters are -1 for any agent whose wrstatusid is not
                // Client.StatusId_Installed, so those agents sort below any real count. In
                // AgentStatus, {{0}} escapes to a literal {0} inside the interpolated string, and
                // that placeholder is filled after sorting.
                var results = ADOGateway.FillDataTable(query.Query, query.DbParameters)
                .Rows.Cast<DataRow>()
                .Select(row => new WR_Agent()
                {
                    AgentGuid = row["id"].ToString(),
                    DisplayName = row["displayName"].ToString(),
                    OnlineStatus = row["online"].ToString(),
                    CurrentUser = row["currentlogin"].ToString(),
                    StatusId = Convert.ToInt32(row["wrstatusid"]),
                    Status = row["wrstatus"].ToString(),
                    InstallDate = Convert.IsDBNull(row["installdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["installdate"].ToString())),
                    ExpireDate = Convert.IsDBNull(row["expirationdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["expirationdate"].ToString())),
                    LastAgentRefresh = Convert.IsDBNull(row["eventdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["eventdate"].ToString())),
                    LastScanDate = Convert.IsDBNull(row["lastscandate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastscandate"].ToString())),
                    LastThreatSeen = Convert.IsDBNull(row["lastthreatseen"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastthreatseen"].ToString())),
                    LatestThreat = row["latestthreat"].ToString(),
                    MacAddress = row["macaddr"].ToString(),
                    IpAddress = row["ipaddress"].ToString(),
                    OsInfo = row["osinfo"].ToString(),
                    OsType = row["ostype"].ToString(),
                    ThreatCount = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["threatcount"]),
                    AttentionRequired = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["attentionrequired"]),
                    Expired = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["isexpired"]),
                    Hostname = row["hostname"].ToString(),
                    ThreatsRemoved = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["threatsremoved"]),
                    Infected = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["infected"]),
                    Managed = Convert.ToInt32(row["wrstatusid"]) != Client.StatusId_Installed ? -1 : Convert.ToInt32(row["managed"]),
                    PolicyId = row["PolicyId"] != DBNull.Value ? row["PolicyId"].ToString() : "",
                    PolicyName = row["PolicyName"] != DBNull.Value ? row["PolicyName"].ToString() : "",
                    IsApiEnabled = apiEnabled,
                    LastSeen = Convert.IsDBNull(row["lastseendate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastseendate"].ToString())),
                    DataStatus = Convert.ToInt32(row["datastatus"]),


                    AgentStatus = $"<button class=\"btn btn-link\" onmouseover=\"myMouseOver('{decimal.Parse(row["id"].ToString())}', event)\" onmouseout=\"exitIcon()\" onclick=\"return parent.Pridavex.web.widgets.form.field.KStatus.launchLiveConnect(event, '' + {decimal.Parse(row["id"].ToString())} + '');\" href=\"#{decimal.Parse(row["id"].ToString())}\"><span style=\"white-space:nowrap; margin-right: 4px\" onclick=\"hideAgentDash();\" ><img style=\"position:relative; margin-top:2px; height: 16px; width: 16px\" src=\"/vsaPres/App_Themes/0/images/SIZE16/General/{{0}}\"></span></button>"
                }).ToList();

                // The count is captured before paging so the grid can show the full number of
                // matches.
                int total = results.Count;

                // Maps grid column names to WR_Agent properties. AgentStatus sorts by OnlineStatus
                // and StatusInfo by StatusId. Managed sorts by PolicyName when the API is enabled
                // and by the Managed flag otherwise. Any other name is used as given.
                var sort = new SortProperty();
                if (sortingProperty == "AgentStatus")
                {
                    sort.property = "OnlineStatus";
                    sort.direction = sortingDir;
                }
                else if (sortingProperty == "StatusInfo")
                {
                    sort.property = "StatusId";
                    sort.direction = sortingDir;
                }
                else if (sortingProperty == "Managed")
                {
                    if (apiEnabled)
                    {
                        sort.property = "PolicyName";
                        sort.direction = sortingDir;
                    }
                    else
                    {
                        sort.property = sortingProperty;
                        sort.direction = sortingDir;
                    }
                }
                else
                {
                    sort.property = sortingProperty;
                    sort.direction = sortingDir;
                }

                // GetProperty is case-sensitive, so a client value of "onlinestatus" falls back to
                // DisplayName instead of sorting by OnlineStatus.
                var prop = typeof(WR_Agent).GetProperty(sort.property) ?? typeof(WR_Agent).GetProperty("DisplayName");

                // Sorting happens in memory after the full filtered set is loaded, using
                // reflection on the WR_Agent property named by sort.property. An unknown name
                // falls back to DisplayName through the lookup above, so a bad sort column from the client
                // never throws. Only "asc" in any case sorts ascending; every other value,
                // including empty, sorts descending.
                var sortedResults = sort.direction.ToLower() == "asc" ? results.OrderBy(x => prop.GetValue(x, null)).ToList() : results.OrderByDescending(x => prop.GetValue(x, null)).ToList();

                // Fills the {0} in each img src with that agent's StatusIcon. This runs after
                // sorting, so the AgentStatus text plays no part in the order.
                sortedResults.ForEach(c =>
                {
                    c.AgentStatus = string.Format(c.AgentStatus, c.StatusIcon);
                });

                // An out-of-range start restarts at the first page instead of returning an empty
                // one. With 30 rows, start 50 and limit 25 becomes start 0 and returns rows 0 to
                // 24. A start of exactly 30 also resets, because the test is <=.
                if (sortedResults.Count <= start)
                {
                    start = 0;
                }
                // Take stops at the end of the list, so start 25 with limit 25 on 30 rows returns
                // the last 5.
                var limitedResults = sortedResults.Skip(start).Take(limit).ToList();

                var result = new WRAgentListResult();
                result.data = limitedResults;
                result.Success = true;
                result.recordsTotal = total;
                result.recordsFiltered = total;
                result.draw = draw;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Auto Installation: Error: {ex.Message}");
                return new WRAgentListResult
                {
                    Success = false,
                    LogMessage = query?.Query,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns agent ids only, as strings. It uses the slimmer SelectMin query unless a
        /// wrFilter is given, in which case that filter text goes to SelectBelnetiaFiltered. It
        /// returns null on failure, which GetClientIdSelArray treats as no agents.
        /// </summary>
        public List<string> GetFilteredAgentGuids(AdminSessionInfo userInfo, decimal view, string group, string name, string wrFilter = "")
        {
            ClientQueryHelper.QueryObject query = null;
            if (string.IsNullOrEmpty(wrFilter))
            {
                query = ClientQueryHelper.SelectMin(name, view, group, userInfo.PartitionId, userInfo.ScopeName);
            }
            else
            {
                query = ClientQueryHelper.SelectBelnetiaFiltered(name, view, group, userInfo.PartitionId, userInfo.ScopeName, wrFilter);
            }
            try
            {
                // Field<decimal> requires the id column to be decimal. Any other column type
                // throws InvalidCastException, which the catch below turns into a null result.
                return ADOGateway.FillDataTable(query.Query, query.DbParameters)
                .AsEnumerable()
                .Select(r => r.Field<decimal>("id").ToString()).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// This list-only overload is used by RemoveBelnetia. It runs the same query with most of
        /// the same mapping but has no paging, sorting, Status or policy columns. Its six counters
        /// are -1 only when wrstatusid is 0, not whenever the agent is not installed. It returns
        /// null on failure.
        /// </summary>
        public List<WR_Agent> GetFilteredAgents(AdminSessionInfo userInfo,
           decimal view, string group, string name)
        {
            var query = ClientQueryHelper.Select(name, view, group, userInfo.PartitionId, userInfo.ScopeName);

            try
            {
                // AgentStatus is built differently here. string.Format fills only the first {0}
                // with the id; the img src text is appended after the Format call, so its {0}
                // stays a literal placeholder.
                return ADOGateway.FillDataTable(query.Query, query.DbParameters)
                .Rows.Cast<DataRow>()
                .Select(row => new WR_Agent()
                {
                    AgentGuid = row["id"].ToString(),
                    DisplayName = row["displayName"].ToString(),
                    OnlineStatus = row["online"].ToString(),
                    CurrentUser = row["currentlogin"].ToString(),
                    StatusId = Convert.ToInt32(row["wrstatusid"]),
                    InstallDate = Convert.IsDBNull(row["installdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["installdate"].ToString())),
                    ExpireDate = Convert.IsDBNull(row["expirationdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["expirationdate"].ToString())),
                    LastAgentRefresh = Convert.IsDBNull(row["eventdate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["eventdate"].ToString())),
                    LastScanDate = Convert.IsDBNull(row["lastscandate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastscandate"].ToString())),
                    LastThreatSeen = Convert.IsDBNull(row["lastthreatseen"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastthreatseen"].ToString())),
                    LatestThreat = row["latestthreat"].ToString(),
                    MacAddress = row["macaddr"].ToString(),
                    IpAddress = row["ipaddress"].ToString(),
                    OsInfo = row["osinfo"].ToString(),
                    OsType = row["ostype"].ToString(),
                    ThreatCount = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["threatcount"]),
                    AttentionRequired = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["attentionrequired"]),
                    Expired = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["isexpired"]),
                    Hostname = row["hostname"].ToString(),
                    ThreatsRemoved = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["threatsremoved"]),
                    Infected = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["infected"]),
                    Managed = Convert.ToInt32(row["wrstatusid"]) == 0 ? -1 : Convert.ToInt32(row["managed"]),
                    LastSeen = Convert.IsDBNull(row["lastseendate"]) ? 0 :
                        Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastseendate"].ToString())),
                    AgentStatus = string.Format("<a onclick=\"exitIcon(); hideAgentDash(); return singleMach(event, '' + {0} + '');\" href=\"#", decimal.Parse(row["id"].ToString())) + decimal.Parse(row["id"].ToString()) + "\"><span style=\"white-space:nowrap; margin-right: 4px\" onclick=\"hideAgentDash();\" onmouseover=\"myMouseOver('" + decimal.Parse(row["id"].ToString()) + "', event)\" onmouseout=\"exitIcon()\"><img style=\"position:relative; margin-top:2px; height: 16px; width: 16px\" src=\"/vsaPres/App_Themes/0/images/SIZE16/General/{0}\"></span></a>"
                }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads one client's status row. When the API is enabled, it first asks BelnetiaApiHelper
        /// for a current status and the latest threats, discarding the status result, so those
        /// calls finish before the database read. An agent with no matching row gives Success =
        /// true with ClientStatus null. A clientId that is not a number fails in Convert.ToDecimal
        /// and returns Success = false.
        /// </summary>
        public ClientStatusResult GetStatusInfo(AdminSessionInfo userInfo, string clientId)
        {
            try
            {
                var sh = new SettingsHelper();
                var apiEnabled = sh.IsUnityApiEnabled(userInfo.PartitionId);

                if (apiEnabled)
                {
                    var wrApi = new BelnetiaApiHelper();
                    wrApi.GetCurrentClientStatusApi(clientId, userInfo.PartitionId);

                    Logger.Debug("getting threat history for: {0}.", clientId);
                    var resEndpointInfo = wrApi.GetCurrentClientThreatsApi(clientId, userInfo.PartitionId, 1);
                    // A failed threat fetch is only logged at debug level. The method still goes
                    // on to read the database.
                    if (resEndpointInfo.Success)
                    {
                        Logger.Debug("successfully got threat history for: {0}.", clientId);
                    }
                    else
                    {
                        Logger.Debug("Failed to get threat history for: {0}. Error: {1}", clientId, resEndpointInfo.CallStack);
                    }
                }
                // The inner joins to machnametab and useripinfo mean an agent missing from either
                // table returns no row. ISNULL gives numeric columns 0 and text columns '' so the
                // Convert calls below never receive DBNull. Date columns stay nullable and are
                // checked one field at a time.
                var query = @"SELECT [Id]
                                ,[ClientId]
                                ,[EventDate]
                                ,ISNULL([DaysRemaining], 0) as DaysRemaining
                                ,[ExpirationDate]
                                ,ISNULL([IsExpired], 0) as IsExpired
                                ,ISNULL([ProtectionEnabled], 0) as ProtectionEnabled
                                ,ISNULL([IDShieldEnabled], 0) as IDShieldEnabled
                                ,ISNULL([PhishingShieldEnabled], 0) as PhishingShieldEnabled
                                ,ISNULL([WebThreatShieldEnabled], 0) as WebThreatShieldEnabled
                                ,[LastScan]
                                ,ISNULL([LastScanDuration], 0) as LastScanDuration
                                ,ISNULL([LastScanCount], 0) as LastScanCount
                                ,ISNULL([ScanCount], 0) as ScanCount
                                ,ISNULL([ThreatsRemoved], 0) as ThreatsRemoved
                                ,ISNULL([ActiveThreats], 0) as ActiveThreats
                                ,ISNULL([NumBlockedURLs], 0) as NumBlockedURLs
                                ,ISNULL([ScheduledScansEnabled], 0) as ScheduledScansEnabled
                                ,ISNULL([ScheduledScanTime], '') as ScheduledScanTime
                                ,ISNULL([WasJustInfected], 0) as WasJustInfected
                                ,ISNULL([Infected], 0) as Infected
                                ,ISNULL([ThreatBlocked], 0) as ThreatBlocked
                                ,ISNULL([AttentionRequired], 0) as AttentionRequired
                                ,[UpdateTime]
                                ,ISNULL([OfflineShieldEnabled], 0) as OfflineShieldEnabled
                                ,ISNULL([USBShieldEnabled], 0) as USBShieldEnabled
                                ,ISNULL([RemediationEnabled], 0) as RemediationEnabled
                                ,ISNULL([FirewallEnabled], 0) as FirewallEnabled
                                ,ISNULL([RootkitShieldEnabled], 0) as RootkitShieldEnabled
                                ,ISNULL([InternalIP], '') as InternalIP
                                ,ISNULL([HostName], '') as HostName
                                ,ISNULL([Version], '') as Version
                                ,ISNULL([Managed], 0) as Managed
                                ,ISNULL([PolicyName], '') as PolicyName
                                ,mt.displayname
                                ,ISNULL(latestthreat, '') as LatestThreat
                                ,lastthreatseen 
                                ,lastdeepscan
                                ,ISNULL(instancemid, '') as InstanceMID
                                ,ISNULL(devicemid, '') as DeviceMID   
                                ,ip.ostype  
                                ,ISNULL(datastatus, 0) as DataStatus            
                            FROM [belnetia].[ClientStatus] cs 
                            join machnametab mt on mt.agentguid=cs.clientid
                            join useripinfo ip on ip.agentguid=cs.clientid where cs.clientId=@agentGuid";

                // Convert.ToDecimal runs while the parameter is built, so a malformed id fails
                // here before any SQL is sent.
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId))
                };

                // The Id column must parse as a Guid, or the whole call fails. If the joins return
                // several rows, FirstOrDefault keeps only the first.
                var result = ADOGateway.FillDataTable(query, parameters)
                    .Rows.Cast<DataRow>()
                    .Select(row => new ClientStatus()
                    {
                        Id = new Guid(row["id"].ToString()),
                        AgentGuid = row["clientid"].ToString(),
                        ActiveThreats = Convert.ToInt32(row["ActiveThreats"]),
                        AttentionRequired = Convert.ToInt32(row["AttentionRequired"]),
                        DaysRemaining = Convert.ToInt32(row["DaysRemaining"]),
                        DisplayName = row["displayname"].ToString(),
                        ExpirationDate = Convert.IsDBNull(row["ExpirationDate"]) ?
                            0 : Common.Utility.ToUnixTime(DateTime.Parse(row["ExpirationDate"].ToString())),
                        EventDate = Convert.IsDBNull(row["EventDate"]) ? 0 :
                            Common.Utility.ToUnixTime(Convert.ToDateTime(row["EventDate"].ToString())),
                        Infected = Convert.ToInt32(row["Infected"]),
                        IsExpired = Convert.ToInt32(row["IsExpired"]),
                        IDShieldEnabled = Convert.ToInt32(row["IDShieldEnabled"]),
                        LastScan = Convert.IsDBNull(row["LastScan"]) ? 0 :
                            Common.Utility.ToUnixTime(Convert.ToDateTime(row["LastScan"].ToString())),
                        LastScanCount = Convert.ToInt32(row["LastScanCount"]),
                        LastScanDuration = Convert.ToInt32(row["LastScanDuration"]),
                        NumBlockedURLs = Convert.ToInt32(row["NumBlockedURLs"]),
                        ProtectionEnabled = Convert.ToInt32(row["ProtectionEnabled"]),
                        PhishingShieldEnabled = Convert.ToInt32(row["PhishingShieldEnabled"]),
                        ScheduledScanTime = row["ScheduledScanTime"].ToString(),
                        ScanCount = Convert.ToInt32(row["ScanCount"]),
                        ScheduledScansEnabled = Convert.ToInt32(row["ScheduledScansEnabled"]),
                        ThreatBlocked = Convert.ToInt32(row["ThreatBlocked"]),
                        ThreatsRemoved = Convert.ToInt32(row["ThreatsRemoved"]),
                        WasJustInfected = Convert.ToInt32(row["WasJustInfected"]),
                        WebThreatShieldEnabled = Convert.ToInt32(row["WebThreatShieldEnabled"]),
                        OfflineShieldEnabled = Convert.ToInt32(row["OfflineShieldEnabled"]),
                        USBShieldEnabled = Convert.ToInt32(row["USBShieldEnabled"]),
                        RemediationEnabled = Convert.ToInt32(row["RemediationEnabled"]),
                        FirewallEnabled = Convert.ToInt32(row["FirewallEnabled"]),
                        RootkitShieldEnabled = Convert.ToInt32(row["RootkitShieldEnabled"]),
                        InternalIP = row["InternalIP"].ToString(),
                        Hostname = row["HostName"].ToString(),
                        LatestThreat = row["latestthreat"].ToString(),
                        LastThreatSeen = Convert.IsDBNull(row["lastthreatseen"]) ? 0 :
                            Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastthreatseen"].ToString())),
                        Managed = Convert.ToInt32(row["Managed"]),
                        PolicyName = row["PolicyName"].ToString(),
                        Version = row["Version"].ToString(),
                        UpdateTime = Convert.IsDBNull(row["UpdateTime"]) ? 0 :
                            Common.Utility.ToUnixTime(Convert.ToDateTime(row["UpdateTime"].ToString())),
                        LastDeepScan = Convert.IsDBNull(row["lastdeepscan"]) ? 0 :
                            Common.Utility.ToUnixTime(Convert.ToDateTime(row["lastdeepscan"].ToString())),
                        InstanceMID = row["InstanceMID"].ToString(),
                        DeviceMID = row["DeviceMID"].ToString(),
                        OsType = row["ostype"].ToString(),
                        DataStatus = Convert.ToInt32(row["DataStatus"]),
                        IsApiEnabled = apiEnabled
                    })
                    .FirstOrDefault();
                return new ClientStatusResult
                {
                    Success = true,
                    ClientStatus = result
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed: Error: {ex.Message}");
                return new ClientStatusResult
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the newest threat-history entry for a client. When there is no row or the query
        /// fails, it returns a blank ThreatLog (time 0, empty strings), so callers never receive
        /// null.
        /// </summary>
        private ThreatLog GetLastThreatInfo(string clientId)
        {
            var result = new ThreatLog { EventTime = 0, Infection = "", FileName = "" };
            try
            {
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@clientId", DbType.Decimal, Convert.ToDecimal(clientId))
                };

                // top 1 with order by eventtime desc selects the latest entry, and the ?? covers
                // an empty table.
                return ADOGateway.FillDataTable("select top 1 eventtime, infection, filename from belnetia.threathistory where clientId=@clientId order by eventtime desc", parameters)
                    .Rows.Cast<DataRow>()
                    .Select(row => new ThreatLog()
                    {
                        EventTime = Convert.IsDBNull(row["eventtime"]) ? 0 :
                            Common.Utility.ToUnixTime(DateTime.Parse(row["eventtime"].ToString())),
                        Infection = row["infection"].ToString(),
                        FileName = row["filename"].ToString()
                    }).FirstOrDefault() ?? result;
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Get latest threat information - Error: {ex.Message}");
                return result;
            }
        }

        #endregion Agent Info

        #region Belnetia Agent Actions

        /// <summary>
        /// Resolves the selection into agent ids (the explicit list, or all filtered agents minus
        /// exclusions) and passes them to InsertBelnetiaByClientIdArray. Only exceptions thrown
        /// while resolving ids reach this catch; the insert reports its own failures in its result.
        /// </summary>
        public ResultInfo InstallBelnetia(ClientListDTO clientList, AdminSessionInfo userInfo)
        {
            try
            {
                var idArray = GetClientIdSelArray(clientList, userInfo);

                return InsertBelnetiaByClientIdArray(idArray, userInfo.PartitionId, userInfo.AdminName);
            }
            catch (Exception ex)
            {
                return new ResultInfo {
                    Success = false,
                    LogMessage = "Error trying to install belnetia client.",
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Requests a fresh status through agent scripts, but only when the API is disabled for the
        /// partition. With the API enabled it schedules nothing and still returns Success = true.
        /// The switch uses exact matches, so any OS string other than the two constants also
        /// schedules nothing.
        /// </summary>
        public ResultInfo GetBelnetiaEndpointStatus(string clientId, AdminSessionInfo userInfo)
        {
            try
            {
                var sh = new SettingsHelper();
                if (!sh.IsUnityApiEnabled(userInfo.PartitionId))
                {
                    var osType = PridavexHelper.GetEndpointOsType(clientId);
                    switch (osType)
                    {
                        case OsType_Windows:
                            // RunBelnetiaScriptNow rethrows. If the first script fails, the
                            // active-threats script is never scheduled and the method returns
                            // Success = false.
                            var is64 = SQLHelper.IsOS64bit(clientId);
                            RunBelnetiaScriptNow(userInfo.AdminName, clientId,
                            !is64 ? ScriptId.Belnetia_Registry_Status_32 : ScriptId.Belnetia_Registry_Status_64);

                            RunBelnetiaScriptNow(userInfo.AdminName, clientId,
                                is64 ? ScriptId.Belnetia_Registry_Active_Threats_64 : ScriptId.Belnetia_Registry_Active_Threats_32);

                            break;
                        case OsType_MacOs:
                            RunBelnetiaScriptNow(userInfo.AdminName, clientId, ScriptId.Belnetia_Mac_Get_Scan_Status);
                            break;
                    }
                }
                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Does the same per-OS scheduling as the overload above, without the API check, and takes
        /// the admin name directly. Failures are logged with the full exception and never reported
        /// to the caller.
        /// </summary>
        public void GetBelnetiaEndpointStatus(string clientId, string adminName, decimal partitionId)
        {
            try
            {
                var osType = PridavexHelper.GetEndpointOsType(clientId);
                switch (osType)
                {
                    case OsType_Windows:
                        var is64 = SQLHelper.IsOS64bit(clientId);
                        RunBelnetiaScriptNow(adminName, clientId,
                            !is64 ? ScriptId.Belnetia_Registry_Status_32 : ScriptId.Belnetia_Registry_Status_64);

                        RunBelnetiaScriptNow(adminName, clientId,
                            is64 ? ScriptId.Belnetia_Registry_Active_Threats_64 : ScriptId.Belnetia_Registry_Active_Threats_32);

                        break;
                    case OsType_MacOs:
                        RunBelnetiaScriptNow(adminName, clientId, ScriptId.Belnetia_Mac_Get_Scan_Status);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed Error: {ex}");
            }
        }

        /// <summary>
        /// Schedules a discovery script on every agent under an organisation or group that has no
        /// belnetia.clients row in this partition. installType 0 walks child organisations and
        /// their machine groups; any other value walks the child machine groups of the given id.
        /// The count in the message is the total row count, including agents skipped as Linux or
        /// for an empty id.
        /// </summary>
        public ResultInfo CheckBelnetiaInstalled(string orgId, AdminSessionInfo userInfo, int installType)
        {
            try
            {
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@id", DbType.Decimal, orgId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)
                };

                var query = @"select mt.agentguid from machnametab mt 
               where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId) 
               and mt.machgroupguid in (select machgroupguid from fn_getchildmachgroups(@id));";

                if (installType == 0) //belnetia client from all access orgs only
                {
                    query = @"select mt.agentguid from machnametab mt 
                    where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId) 
                    and mt.machgroupguid in (select machgroupguid from dbo.machgroup where orgfk in (select orgid from fn_getchildorgs(@id)));";
                }

                var agentTable = ADOGateway.FillDataTable(query, parameters);
                // A script failure rethrown by RunBelnetiaScriptNow ends the loop. Agents already
                // handled keep their queued scripts, and the method returns Success = false.
                foreach (var row in agentTable.Rows)
                {
                    var agentGuid = ((DataRow)row)["agentguid"].ToString();
                    if (agentGuid.Length > 0)
                    {
                        var osType = PridavexHelper.GetEndpointOsType(agentGuid);
                        // The check lower-cases first and uses Contains, so "Mac OS X" also
                        // matches. Anything that is neither Mac nor contains "linux" is treated as
                        // Windows, including an empty OS string.
                        if (osType.ToLower().Contains(OsType_MacOs))
                        {
                            //Mac 
                            RunBelnetiaScriptNow(userInfo.AdminName, agentGuid, ScriptId.Belnetia_Mac_Discovery);
                            Logger.Debug("Check Install MAC client of Agent[{0}]", agentGuid);
                            continue;
                        }
                        if (!osType.ToLower().Contains("linux"))
                        {
                            //Windows
                            var is64 = SQLHelper.IsOS64bit(Convert.ToDecimal(agentGuid));
                            RunBelnetiaScriptNow(userInfo.AdminName, agentGuid,
                                (is64) ? ScriptId.Belnetia_Discovery_64 : ScriptId.Belnetia_Discovery_32);
                            Logger.Debug("Check Install Windows client of Agent[{0}]", agentGuid);
                            continue;
                        }
                        Logger.Debug("OS not supported[{0}] for of Agent[{1}]", osType, agentGuid);
                    }
                }
                return new ResultInfo()
                {
                    Success = true,
                    UserMessage = $"Scheduled discovery on {agentTable.Rows.Count} agents."
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Sends one command to each selected agent. When the selection comes from the saved
        /// filters, the "statusid=2" filter narrows it. An explicit id list is used as given, but
        /// the per-agent install check in RunBelnetiaScriptNowIfInstalled still applies.
        /// RunAgentCommand's result is ignored, so one failing agent neither stops the rest nor
        /// changes the Success returned.
        /// </summary>
        public ResultInfo RunAgentCommands(AdminSessionInfo userInfo, ClientListDTO clientList, string command)
        {
            try
            {
                var clientIdArray = GetClientIdSelArray(clientList, userInfo, "statusid=2");
                foreach (var clientId in clientIdArray)
                {
                    RunAgentCommand(userInfo, new AgentCommand { ClientId = clientId, SessionId = userInfo.SessionId, Command = command });
                }
                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Maps a command name to its 32- or 64-bit script and runs it only if the client is
        /// installed. Names are case-sensitive. An unknown name schedules nothing yet returns
        /// Success = true. Because RunBelnetiaScriptNowIfInstalled swallows its own errors, Success
        /// = false comes only from the bitness lookup throwing.
        /// </summary>
        public ResultInfo RunAgentCommand(AdminSessionInfo userInfo, AgentCommand agentCommand)
        {
            try
            {
                var is64 = SQLHelper.IsOS64bit(agentCommand.ClientId);
                switch (agentCommand.Command)
                {
                    case "deep-scan":
                        RunBelnetiaScriptNowIfInstalled(userInfo.AdminName, agentCommand.ClientId,
                            !is64 ? ScriptId.Belnetia_Deep_Scan_32 : ScriptId.Belnetia_Deep_Scan_64);
                        break;
                    case "update":
                        RunBelnetiaScriptNowIfInstalled(userInfo.AdminName, agentCommand.ClientId,
                           is64 ? ScriptId.Belnetia_Update_64 : ScriptId.Belnetia_Update_32);
                        break;
                    case "run-cleanup":
                        RunBelnetiaScriptNowIfInstalled(userInfo.AdminName, agentCommand.ClientId,
                           !is64 ? ScriptId.Belnetia_Run_Cleanup_32 : ScriptId.Belnetia_Run_Cleanup_64);
                        break;
                    case "full-scan":
                        RunBelnetiaScriptNowIfInstalled(userInfo.AdminName, agentCommand.ClientId,
                        !is64 ? ScriptId.Belnetia_Full_Scan_32 : ScriptId.Belnetia_Full_Scan_64);
                        break;
                    default:
                        break;
                }
                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Schedules only the active-threats registry script, choosing the 32- or 64-bit version by
        /// bitness. No OS check is made here.
        /// </summary>
        public ResultInfo GetRegistryThreatInfo(string clientId, AdminSessionInfo userInfo)
        {
            try
            {
                var is64 = SQLHelper.IsOS64bit(clientId);
                RunBelnetiaScriptNow(userInfo.AdminName, clientId,
                    is64 ? ScriptId.Belnetia_Registry_Active_Threats_64 : ScriptId.Belnetia_Registry_Active_Threats_32);

                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Error: {ex.Message}");
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Schedules the uninstall script for each selected installed client and sets its StatusId
        /// to 5. With SelectAll, the ids come from the session filters and ClientIds lists
        /// exclusions; otherwise ClientIds is the exact list. Errors for a single client are logged
        /// and the loop continues. Errors before the loop, such as a null ClientIds without
        /// SelectAll, end the call with only a log entry.
        /// </summary>
        public void RemoveBelnetia(ClientListDTO clientList, AdminSessionInfo userInfo)
        {
            try
            {
                var clientIdArray = new string[] { };
                var excludedClientIdArray = new string[] { };
                if (clientList.SelectAll)
                {
                    var rSession = RSessionHelper.GetRSession(userInfo, userInfo.AdminId);

                    var agents = GetFilteredAgents(userInfo, rSession.FilterViewId, rSession.FilterGroupId, rSession.FilterName);

                    if (clientList.ClientIds != null)
                    {
                        excludedClientIdArray = clientList.ClientIds.Split(',');
                    }

                    if (agents != null)
                    {
                        var agentGuidLimitedList = new List<string>();
                        foreach (var r in agents)
                        {
                            // This is an exact string match. An exclusion written as " 7" with a
                            // space does not exclude agent "7", because Split(',') does not trim.
                            var index = Array.IndexOf(excludedClientIdArray, r.AgentGuid);
                            //Check the table for a specific index
                            if (index <= -1)
                            {
                                agentGuidLimitedList.Add(r.AgentGuid);
                            }
                        }
                        clientIdArray = agentGuidLimitedList.ToArray();
                    }
                }
                else
                {
                    clientIdArray = clientList.ClientIds.Split(',');
                }
                foreach (var clientId in clientIdArray)
                {
                    int statusId = 0;
                    string osType = "";

                    DbParameter[] parameters =
                    {
                        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, clientId)
                    };
                    // The inner join to useripinfo means a client with no OS row returns nothing.
                    // statusId then stays 0, and the client is skipped with a debug log.
                    var q = "select cs.statusid, ISNULL(uip.ostype, '') as ostype from belnetia.Clients cs" + Environment.NewLine +
                    "join dbo.useripinfo uip on uip.agentguid=cs.id" + Environment.NewLine +
                    "where id=@agentguid";

                    var result = ADOGateway.FillDataTable(q, parameters);
                    if (result.Rows.Count > 0)
                    {
                        statusId = Convert.ToInt32(result.Rows[0]["statusid"]);
                        // The result of ParseOsType must equal one of the two OsType constants for
                        // RunScriptForOs to find a script.
                        osType = PridavexHelper.ParseOsType(Convert.ToString(result.Rows[0]["ostype"]));
                    }
                    
                    // Both conditions are needed: only installed clients are uninstalled, and an
                    // empty OS string would make RunScriptForOs throw.
                    if(statusId == Client.StatusId_Installed && osType.Length > 0)
                    {
                        try
                        {
                            // No win32 script is passed, so Windows agents get
                            // Belnetia_Uninstall_Script whatever their bitness. An unmatched OS
                            // throws InvalidOperationException, because throwIfUnresolved defaults
                            // to true. The catch below handles it and the status is left
                            // unchanged.
                            RunScriptForOs(userInfo.AdminName, clientId, osType, ScriptId.Belnetia_Mac_Uninstall, ScriptId.Belnetia_Uninstall_Script);
                            parameters = new DbParameter[]
                            {
                                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, clientId)
                            };
                            // This update runs only after scheduling succeeded, so a client whose
                            // script could not be queued keeps its installed status. The Status
                            // text is cleared and the update time is stamped in UTC.
                            ADOGateway.ExecuteNonQuery("UPDATE belnetia.Clients SET StatusId = 5, Status = NULL," +
                                $" StatusUpdateDate = GETUTCDATE() WHERE Id = @agentGuid", parameters);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"[{MethodBase.GetCurrentMethod().Name}]: Error, could not uninstall belnetia client for agent[{clientId}]; Message[{ex.Message}]");
                        }
                    }
                    else
                    {
                        Logger.Debug($"[{MethodBase.GetCurrentMethod().Name}]: Could not uninstall belnetia client for agent[{clientId}]; status[{statusId}]; osType[{osType}]");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}]: Error, could not uninstall belnetia client.  Message[{e.Message}]");
            }
        }

        #endregion Belnetia Agent Actions

        #region Endpoint Logs
        /// <summary>
        /// Returns one page of a client's threat history since StartTime, optionally filtered by a
        /// substring of the file name or infection. The full matching set is fetched and paged in
        /// memory, and Total is the count before paging. Page is 1-based: Page 3 with PageSize 20
        /// skips 40 rows and takes 20.
        /// </summary>
        public ThreatLogResult GetThreatLog(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                var query = "";
                // The clause is appended only for a non-empty search, but @search is always sent.
                // A search for "trojan" becomes "%trojan%", and any % or _ typed by the user also
                // acts as a wildcard. A null Search throws here and ends in the catch.
                if (agentLog.Search.Length > 0)
                {
                    query += " AND (filename like @search OR infection like @search)";
                }

                var sql = $@"select id, clientid, eventtime, filename, infection 
                                from belnetia.threathistory 
                                WHERE clientid=@agentGuid and eventtime >= @startTime {query} ORDER BY eventtime desc";

                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime", DbType.DateTime, agentLog.StartTime)
                };

                // get total number of records
                var results = ADOGateway.FillDataTable(sql, parameters);
                // A Page of 0 gives a negative Skip, which LINQ treats as skipping nothing, so the
                // first page is returned.
                var threatLogData = results.Rows.Cast<DataRow>()
                    .Select(row => new ThreatLog()
                    {
                        Id = new Guid(row["id"].ToString()),
                        ClientId = row["clientId"].ToString(),
                        EventTime = Convert.IsDBNull(row["EventTime"]) ? 0 :
                            Common.Utility.ToUnixTime(DateTime.Parse(row["EventTime"].ToString())),
                        FileName = row["filename"].ToString(),
                        Infection = row["infection"].ToString()
                    })
                    .Skip((agentLog.Page - 1) * agentLog.PageSize)
                    .Take(agentLog.PageSize)
                    .ToList();

                return new ThreatLogResult()
                {
                    Total = results.Rows.Count,
                    Data = threatLogData,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                var msg = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentLog.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(msg);
                return new ThreatLogResult()
                {
                    Success = false,
                    Total = 0,
                    LogMessage = msg
                };
            }
        }


        #endregion Endpoint Logs

        #region Script Execution

        /// <summary>
        /// This single-id overload wraps the id in an array and defers to the list version.
        /// </summary>
        public static bool IsScriptQueued(string agentGuid, int scriptId)
        {
            return IsScriptQueued(agentGuid, new int[] { scriptId });
        }
        /// <summary>
        /// True when the agent already has at least one scriptAssignment row for any of the given
        /// script ids. The ids are integers and are joined with commas into the IN list. A null or
        /// empty list throws ArgumentException before any query runs.
        /// </summary>
        public static bool IsScriptQueued(string agentGuid, IReadOnlyList<int> scriptIds)
        {
            if (scriptIds == null || scriptIds.Count == 0)
            {
                throw new ArgumentException("1 or more ScriptIds must be supplied", nameof(scriptIds));
            }

            DbParameter[] parameters = { ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid) };
            var scriptIdList = string.Join(",", scriptIds);
            var count = ADOGateway.ExecuteScalarInt($"select count(*) from scriptAssignment where scriptId IN ($" + scriptIdList + ") and agentguid=@agentguid;", parameters);
            return count > 0;
        }

        /// <summary>
        /// Queues a script to run immediately unless it is already assigned to the agent, so
        /// repeated calls don't stack duplicate assignments. Exceptions are logged and rethrown,
        /// which lets each caller decide whether one failure ends its loop.
        /// </summary>
        public static void RunBelnetiaScriptNow(string admin, string agentGuid, int scriptId)
        {
            try
            {
                if (!IsScriptQueued(agentGuid, scriptId))
                {
                    ScriptDbHelper.ExecuteScriptNow(scriptId, agentGuid, 0, admin);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}]: Error, unable to schedule script for agent[{agentGuid}].  Message[{ex.Message}]");
                throw;
            }
        }

        /// <summary>
        /// Runs the script only when the client status is 2. Errors, including those thrown again
        /// by RunBelnetiaScriptNow, are logged and swallowed.
        /// </summary>
        public static void RunBelnetiaScriptNowIfInstalled(string admin, string agentGuid, int scriptId)
        {
            try
            {
                if (GetBelnetiaInstallStatus(agentGuid) == Client.StatusId_Installed)
                {
                    RunBelnetiaScriptNow(admin, agentGuid, scriptId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}]: Error, unable to schedule script for agent[{agentGuid}].  Message[{ex.Message}]");
            }
        }

        /// <summary>
        /// Works like RunBelnetiaScriptNow but schedules for DateTime.Now plus incSecs, in local
        /// time: incSecs 10 on a call at 09:00:00 schedules 09:00:10. It does its own single-id
        /// duplicate check and has no try block, so database errors reach the caller.
        /// </summary>
        public static void StaggerBelnetiaScript(string admin, string agentGuid, int scriptId, double incSecs)
        {
            DbParameter[] sqlParameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId)
                };
            var counter = ADOGateway.ExecuteScalarInt("select count(*) from scriptassignment where scriptId=@scriptId and agentguid=@agentguid;", sqlParameters);
            if (counter == 0)
            {
                ScriptDbHelper.ScheduleScript(DateTime.Now.AddSeconds(incSecs), scriptId, agentGuid, 0, admin);
            }

        }

        /// <summary>
        /// Picks and schedules the script that matches an endpoint's OS. Windows gets
        /// win64OrBothScript, or, when win32Script is also given, whichever one fits the agent's
        /// bitness. Mac gets macScript. The OS string must equal one of the two constants exactly.
        /// incSecs 0 runs the script now; any other value staggers it. If no script is found, it
        /// throws unless throwIfUnresolved is false.
        /// </summary>
        public static void RunScriptForOs(string adminName, string agentGuid, string endPointOsType, int? macScript, int? win64OrBothScript, int? win32Script = null, double incSecs = 0, bool throwIfUnresolved = true)
        {
            // At least one of macScript or win64OrBothScript must be named. A win32Script on its
            // own is rejected because Windows selection always needs the 64-bit or both-bitness
            // script.
            if (!macScript.HasValue && !win64OrBothScript.HasValue) { throw new ArgumentException("Must specify one or both of macScript and win64OrBothScript"); }
            if (!win64OrBothScript.HasValue && win32Script.HasValue) { throw new ArgumentException("This routine cannot be used to only run a win32Script"); }

            int? scriptId = null;
            switch (endPointOsType)
            {
                case OsType_Windows:
                    // Example: win64OrBoth 40 and win32 41 on a 32-bit agent gives 41. With win32
                    // null, the bitness lookup is skipped and 40 is used.
                    if (win64OrBothScript.HasValue && win32Script.HasValue)
                    {
                        var isOs64 = SQLHelper.IsOS64bit(agentGuid);
                        scriptId = (isOs64) ? win64OrBothScript : win32Script;
                    }
                    else
                    {
                        scriptId = win64OrBothScript;
                    }
                    break;
                // A Mac endpoint with macScript null leaves scriptId null and falls through to the
                // unresolved check.
                case OsType_MacOs:
                    scriptId = macScript;
                    break;
            }

            if (scriptId.HasValue)
            {
                if (incSecs == 0)
                {
                    RunBelnetiaScriptNow(adminName, agentGuid, scriptId.Value);
                }
                else
                {
                    StaggerBelnetiaScript(adminName, agentGuid, scriptId.Value, incSecs);
                }
                return;
            }

            // This is reached for Linux, empty or unrecognised OS strings, and whenever the script
            // argument for the matched OS was null.
            if (throwIfUnresolved)
            {
                throw new InvalidOperationException($"No script provided for OS[{endPointOsType}]");
            }
        }

        #endregion Script Execution

        #region DB CRUD

        /// <summary>
        /// Registers each agent in belnetia.clients and, when the agent's site has a well-formed
        /// portal key, queues the check-install script. Each agent ends in one of three outcomes:
        /// no key (StatusId -1), a key that matches the pattern (StatusId 1 and a script queued),
        /// or a malformed key (StatusId -2). An exception on any agent stops the batch; writes for
        /// earlier agents stay, and the result carries Success = false.
        /// </summary>
        public ResultInfo InsertBelnetiaByClientIdArray(string[] idArray, decimal partitionId, string adminName)
        {
            var counterNoPortal = 0;
            var counterInstall = 0;
            var counterBadPortal = 0;
            // This variable is shared across loop iterations but is reassigned before every use in
            // the valid-key branch.
            var endPointOsType = "";
            try
            {
                foreach (var clientId in idArray)
                {
                    // An agent with no portal row has no key.
                    var portalId = "";
                    var portalKey = "";
                    var q = "select id, portalkey from belnetia.fnGetAgentPortalRow(@agentGuid)";
                    DbParameter[] sqlParameters =
                    {
                        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId))
                    };
                    // If the function returns several rows, only the first is used.
                    var portalTable = ADOGateway.FillDataTable(q, sqlParameters);

                    if (portalTable.Rows.Count > 0)
                    {
                        portalId = portalTable.Rows[0]["id"].ToString();
                        portalKey = portalTable.Rows[0]["portalkey"].ToString();
                    }

                    if (string.IsNullOrEmpty(portalKey))
                    {
                        // An upsert keyed on the agent id. The insert stores Guid.Empty as the
                        // portal. The update branch leaves portalId and Status as they were and
                        // resets only StatusId and InstallDate.
                        q = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid)
	                                BEGIN
		                                INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                                            values(@agentGuid, -1, getutcdate(), @partitionId, @portalId)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.Clients SET StatusId = -1, [InstallDate] = GETUTCDATE() WHERE Id = @agentGuid
	                                END";

                        sqlParameters = new DbParameter[] {
                            ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId)),
                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                            ADOGateway.CreateParameter("@portalId", DbType.Guid, Guid.Empty)
                        };

                        ADOGateway.ExecuteNonQuery(q, sqlParameters);
                        Logger.Debug("Empty site for Agent[{0}]", clientId);
                        counterNoPortal++;
                    }
                    else if (Regex.IsMatch(portalKey, @"^[a-zA-Z0-9]{4}-?[a-zA-Z0-9]{4}-?[a-zA-Z0-9]{4}-?[a-zA-Z0-9]{4}-?[a-zA-Z0-9]{4}$"))
                    {
                        // The key pattern accepts five groups of four letters or digits, each
                        // separated by an optional hyphen. "AB12-CD34-EF56-GH78-IJ90" and the same
                        // 20 characters without hyphens both pass; a 19-character key or one
                        // containing spaces does not.
                        endPointOsType = PridavexHelper.GetEndpointOsType(clientId);

                        // Unlike the other two branches, this update also clears Status, stamps
                        // StatusUpdateDate and rewrites portalId.
                        q = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid)
	                                BEGIN
		                                INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                                            values(@agentGuid, 1, getutcdate(), @partitionId, @portalId)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.Clients SET StatusId = 1, Status = NULL, [InstallDate] = GETUTCDATE(), " + Environment.NewLine +
                                                  "StatusUpdateDate = GETUTCDATE(), portalId = @portalId WHERE Id = @agentGuid" + Environment.NewLine +
                                          @"END";

                        // new Guid(portalId) throws if the function's id column is not a GUID
                        // string, and that aborts the whole batch.
                        sqlParameters = new DbParameter[] {
                            ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId)),
                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                            ADOGateway.CreateParameter("@portalId", DbType.Guid, new Guid(portalId))
                        };

                        // The row is written before the script is queued, so a scheduling failure
                        // leaves StatusId 1 with no check queued.
                        ADOGateway.ExecuteNonQuery(q, sqlParameters);

                        // OS classification matches CheckBelnetiaInstalled: Mac by a lower-cased
                        // "mac os", and Windows for anything not containing "linux". Linux agents
                        // with a valid key get the row but no script and are counted in none of
                        // the totals.
                        if (endPointOsType.ToLower().Contains(OsType_MacOs))
                        {
                            RunBelnetiaScriptNow(adminName, clientId, ScriptId.Belnetia_Mac_Check_Install);
                            Logger.Debug("Check Install MAC client of Agent[{0}]", clientId);
                            counterInstall++;
                            continue;
                        }

                        if (!endPointOsType.ToLower().Contains("linux"))
                        {
                            //Windows
                            var is64 = SQLHelper.IsOS64bit(Convert.ToDecimal(clientId));
                            RunBelnetiaScriptNow(adminName, clientId,
                                (is64) ? ScriptId.Belnetia_Check_Install_64 : ScriptId.Belnetia_Check_Install_32);
                            Logger.Debug("Check Install Windows client of Agent[{0}]", clientId);
                            counterInstall++;
                            continue;
                        }
                        Logger.Debug("OS not supported[{0}] for of Agent[{1}]", endPointOsType, clientId);
                    }
                    else
                    {
                        // StatusId -2 records a key that failed the pattern. portalId is
                        // Guid.Empty on insert and left unchanged on update.
                        q = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid)
	                                BEGIN
		                                INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                                            values(@agentGuid, -2, getutcdate(), @partitionId, @portalId)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.Clients SET StatusId = -2, [InstallDate] = GETUTCDATE() WHERE Id = @agentGuid
	                                END";

                        sqlParameters = new DbParameter[] {
                            ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(clientId)),
                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                            ADOGateway.CreateParameter("@portalId", DbType.Guid, Guid.Empty)
                        };

                        ADOGateway.ExecuteNonQuery(q, sqlParameters);
                        Logger.Debug("Invalid site key[{0}] for Agent[{1}]", portalKey, clientId);
                        counterBadPortal++;
                        continue;
                    }
                }
                // The counts cover only this call's array.
                var msg = $"Belnetia batch install stats: Installed - {counterInstall}; No Site Key - {counterNoPortal}; Invalid Site Key {counterBadPortal}";
                Logger.Debug(msg);
                return new ResultInfo()
                {
                    Success = true,
                    LogMessage = msg
                };
            }
            catch (Exception ex)
            {
                var msg = $"[{MethodBase.GetCurrentMethod().Name}] - Failed to install bulk belnetia clients for partition[{partitionId}]: Error: {ex.Message}";
                Logger.Error(msg);
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = msg
                };
            }

        }

        /// <summary>
        /// A background job. For each portal flagged autoinstall=1 with a non-empty key, it finds
        /// agents under the portal's organisation that are not yet in belnetia.clients with
        /// StatusId 1, 2 or 3 for that partition, applies the global exclusions, and passes them to
        /// InsertBelnetiaByClientIdArray as "*system*". Agents with any other status, such as -1,
        /// -2 or 5, are picked up again on every run. An exception outside the insert stops the
        /// remaining portals.
        /// </summary>
        public void AutoInstallBelnetia()
        {
            try
            {
                var q = @"SELECT id, portalkey, name, orgid, isnull(installtype, 0) as installType, partitionId
                                            from belnetia.portalinfo where autoinstall=1";

                var portalList = ADOGateway.FillDataTable(q);

                // Zero rows simply skip the loop; these checks guard only a missing table object.
                if (portalList == null || portalList.Rows == null)
                {
                    return;
                }

                //get exclusions for g&o
                var exclusionHelper = new ExclusionsHelper();

                // Portals are handled one at a time, and each builds its own parameters because
                // the partition and organisation differ per row.
                foreach (DataRow portal in portalList.Rows)
                {
                    var portalKey = portal["portalkey"].ToString();
                    if (portalKey.Length > 0)
                    {
                        var clientIdArray = new ArrayList();
                        // Because the portal query uses isnull(installtype, 0), a missing install
                        // type takes the organisation-tree query below.
                        var installType = Convert.ToInt32(portal["installtype"]);
                        var partitionId = Convert.ToDecimal(portal["partitionid"]);
                        var id = Convert.ToDecimal(portal["orgid"]);

                        DbParameter[] parameters =
                        {
                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                            ADOGateway.CreateParameter("@ownerId", DbType.Decimal, id)
                        };

                        // The NOT IN list excludes only clients in this portal's partition, so an
                        // agent registered under another partition is still selected.
                        q = @"select mt.agentguid from machnametab mt 
                    where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId and statusid in (2, 1, 3)) 
                    and mt.machgroupguid in (select machgroupguid from fn_getchildmachgroups(@ownerId))";

                        if (installType == 0) //belnetia client from all access orgs only
                        {
                            q = @"select mt.agentguid from machnametab mt 
                    where mt.agentGuid not in (select id from belnetia.clients where partitionId=@partitionId and statusid in (2, 1, 3)) 
                    and mt.machgroupguid in (select machgroupguid from dbo.machgroup where orgfk in (select orgid from fn_getchildorgs(@ownerId)))";
                        }

                        //append global o&g exclusions
                        q += exclusionHelper.GetGlobalExclusionSql("mt", partitionId);

                        // Logs the full SQL, exclusions included, at debug level. This is where
                        // the effect of the appended exclusion text can be seen.
                        Logger.Debug("Auto Install SQL: {0}", q);

                        foreach (DataRow row in ADOGateway.FillDataTable(q, parameters).Rows)
                        {
                            clientIdArray.Add(row["agentguid"].ToString());
                        }

                        // An empty result skips the insert, so a portal with no new agents costs
                        // one query.
                        if (clientIdArray.Count > 0)
                        {
                            var idList = (string[])clientIdArray.ToArray(typeof(string));
                            // Distinct drops agents returned more than once. The insert's result
                            // is not checked, so its failures appear only in its own log entry.
                            InsertBelnetiaByClientIdArray(idList.Distinct().ToArray(), partitionId, "*system*");

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Auto Installation: Error: {ex.Message}");
            }
        }

        /// <summary>
        /// A background job that drains the 'wr-threatseed' queue in belnetia.wrTempData. First it
        /// purges expired queue rows of every kind. For each partition that has a portal key, seed
        /// rows are discarded when the API is disabled. When the API is enabled, up to 500 of the
        /// oldest rows are taken, each is deleted, and then GetCurrentClientThreatsApi is called
        /// for the agent id held in TempValue.
        /// </summary>
        public void ProcessInitialThreatSeed()
        {
            try
            {
                string query = "DELETE FROM belnetia.wrTempData where expiredate < getdate()";
                ADOGateway.ExecuteNonQuery(query);

                var sh = new SettingsHelper();


                // Partitions come from portals with a non-empty key. The SettingsHelper above
                // answers the API question for each partition in turn.
                var dt = ADOGateway.FillDataTable($@"select distinct(partitionid)
                                                  from belnetia.PortalInfo where len(portalkey) > 0");
                foreach (DataRow item in dt.Rows)
                {
                    var partitionId = Convert.ToDecimal(item["partitionid"]);

                    // A partition id of 0 or below is skipped entirely, and its seed rows stay
                    // queued until they expire.
                    if (partitionId > 0)
                    {
                        if (!sh.IsUnityApiEnabled(partitionId))
                        {
                            // Maintain tempdata
                            DbParameter[] clearParameters =
                            {
                                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                            };
                            // With the API disabled, this partition's seed rows are deleted
                            // without being processed.
                            ADOGateway.ExecuteNonQuery("DELETE FROM belnetia.wrTempData where tempname='wr-threatseed' and partitionId=@partitionId", clearParameters);
                        }
                        else
                        {
                            DbParameter[] parameters =
                            {
                                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
                            };
                            // Rows are taken oldest first by creationdate, at most 500 per
                            // partition per run; the rest wait for the next run.
                            var results = ADOGateway.FillDataTable($@"SELECT top 500 id, tempvalue, tempvalue2, partitionId from belnetia.wrtempdata where tempname='wr-threatseed' and partitionId=@partitionId order by creationdate", parameters);
                            // A null table returns from the whole method, so partitions later in
                            // the list are not processed on this run.
                            if (results == null)
                            {
                                return;
                            }

                            foreach (var ci in results.Rows.Cast<DataRow>()
                                .Select(r => new WrTempData()
                                {
                                    Id = Convert.ToInt64(r["id"]),
                                    TempValue = r["tempvalue"].ToString(),
                                    TempValue2 = r["tempvalue2"].ToString(),
                                    PartitionId = Convert.ToDecimal(r["partitionid"])
                                }).ToList())
                            {
                                try
                                {
                                    // The queue row is deleted before the API call, so a failed
                                    // call is not retried. The catch deletes again, which does no
                                    // harm because a DELETE with no matching id changes nothing
                                    // and DeleteWrTempData swallows errors.
                                    DeleteWrTempData(ci.Id);
                                    var wrApi = new BelnetiaApiHelper();
                                    wrApi.GetCurrentClientThreatsApi(ci.TempValue, ci.PartitionId, 90);
                                }
                                catch (Exception ex)
                                {
                                    DeleteWrTempData(ci.Id);
                                    Logger.Error("[{0}] - Failed Proccess Threat Seed from wrTempData for Id:[{1}], Error: [{2}]", MethodBase.GetCurrentMethod().Name, ci.Id, ex.Message);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Proccess Threat Seed from wrTempData: Error: {ex.Message}");
            }
        }

        /// <summary>
        /// A background job that drains up to 500 of the oldest 'wr-install' queue rows across all
        /// partitions. TempValue holds the agent id and TempValue2 a result code. "-1" schedules
        /// the install script 10 seconds out. "1" or "0" registers the client as StatusId 2 and
        /// schedules a status script, or sets StatusId -1 when no portal is found. Every row is
        /// deleted after handling, whether it succeeded or threw.
        /// </summary>
        public void ProcessInstallCheck()
        {
            try
            {
                var query = "DELETE FROM belnetia.wrTempData where expiredate < getdate()";
                ADOGateway.ExecuteNonQuery(query);

                query = "SELECT top 500 id, tempvalue, tempvalue2, partitionId from belnetia.wrtempdata where tempname='wr-install' order by creationdate";

                var results = ADOGateway.FillDataTable(query);

                if (results == null)
                {
                    return;
                }

                foreach (var ci in results.Rows.Cast<DataRow>()
                    .Select(row => new WrTempData()
                    {
                        Id = Convert.ToInt64(row["id"]),
                        TempValue = row["tempvalue"].ToString(),
                        TempValue2 = row["tempvalue2"].ToString(),
                        PartitionId = Convert.ToDecimal(row["partitionid"])
                    }).ToList())
                {
                    try
                    {
                        var endPointOsType = PridavexHelper.GetEndpointOsType(ci.TempValue);
                        if (ci.TempValue2 == "-1")
                        {
                            // This Mac test uses Contains without ToLower, so it matches only when
                            // GetEndpointOsType returns a lowercase "mac os". The "1"/"0" branch
                            // below lower-cases first.
                            if (endPointOsType.Contains(OsType_MacOs))
                            {
                                //Mac
                                StaggerBelnetiaScript("*system*", ci.TempValue, ScriptId.WR_Mac_Install_01, 10.0);
                                Logger.Debug("Install MAC client on Agent[{0}]", ci.TempValue);
                            }
                            else if (!endPointOsType.Contains("linux"))
                            {
                                //Windows
                                StaggerBelnetiaScript("*system*", ci.TempValue, ScriptId.Belnetia_Install_Script, 10.0);
                                Logger.Debug("Install Windows client on Agent[{0}]", ci.TempValue);
                            }
                            else
                            {
                                Logger.Debug("OS not supported[{0}] for Agent[{1}]", endPointOsType, ci.TempValue);
                            }
                        }
                        // This is a separate if rather than an else-if, but "-1" cannot match
                        // both. Any other code does nothing, and the row is still deleted.
                        if (ci.TempValue2 == "1" || ci.TempValue2 == "0")
                        {
                            // Holds the id column of the agent's portal row. It is parsed as a
                            // Guid below, so a value that is not a GUID throws into the per-row
                            // catch.
                            var agentPortalKey = GetClientPortalInfoId(ci.TempValue);
                            if (!string.IsNullOrEmpty(agentPortalKey))
                            {
                                // The update branch sets StatusId 2 and the portal but leaves
                                // InstallDate and Status untouched.
                                query = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid)
	                                    BEGIN
		                                    INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                                                values(@agentGuid, 2, getutcdate(), @partitionId, @portalId)
	                                    END
                                    ELSE
	                                    BEGIN
		                                    UPDATE belnetia.Clients SET StatusId = 2, portalid=@portalId WHERE Id = @agentGuid
	                                    END";

                                DbParameter[] parameters =
                                {
                                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(ci.TempValue)),
                                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, ci.PartitionId),
                                    ADOGateway.CreateParameter("@portalId", DbType.Guid, new Guid(agentPortalKey))
                                };
                                // This is logged before the write, so the line appears even if the
                                // write then fails.
                                Logger.Debug("Belnetia client already installed on Agent[{0}]", ci.TempValue);
                                ADOGateway.ExecuteNonQuery(query, parameters);

                                if (endPointOsType.ToLower().Contains(OsType_MacOs))
                                {
                                    //Mac
                                    StaggerBelnetiaScript("*system*", ci.TempValue, ScriptId.Belnetia_Mac_Get_Scan_Status, 10.0);
                                    Logger.Debug("Check MAC plist Agent[{0}]", ci.TempValue);
                                }
                                else if (!endPointOsType.ToLower().Contains("linux"))
                                {
                                    //Windows
                                    var is64 = SQLHelper.IsOS64bit(Convert.ToDecimal(ci.TempValue));
                                    StaggerBelnetiaScript("*system*", ci.TempValue,
                                        (is64) ? ScriptId.Belnetia_Registry_Status_64 : ScriptId.Belnetia_Registry_Status_32, 10.0);
                                    Logger.Debug("Check Windows registry status for Agent[{0}]", ci.TempValue);
                                }
                                else
                                {
                                    Logger.Debug("OS not supported[{0}] for of Agent[{1}]", endPointOsType, ci.TempValue);
                                }
                            }
                            else
                            {
                                // With no portal, the row gets StatusId -1 and Guid.Empty on
                                // insert; the update changes only StatusId.
                                query = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid)
	                                    BEGIN
		                                    INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                                                values(@agentGuid, -1, getutcdate(), @partitionId, @portalId)
	                                    END
                                    ELSE
	                                    BEGIN
		                                    UPDATE belnetia.Clients SET StatusId = -1 WHERE Id = @agentGuid
	                                    END";

                                DbParameter[] parameters =
                                {
                                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(ci.TempValue)),
                                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, ci.PartitionId),
                                    ADOGateway.CreateParameter("@portalId", DbType.Guid, Guid.Empty)
                                };
                                Logger.Debug("Belnetia client install failure - no portal assigned on Agent[{0}]", ci.TempValue);
                                ADOGateway.ExecuteNonQuery(query, parameters);
                            }
                        }

                        // Deleting on both paths keeps a failing row from blocking the queue.
                        // Otherwise the next run would select it again among the oldest 500.
                        DeleteWrTempData(ci.Id);
                    }
                    catch (Exception ex)
                    {
                        DeleteWrTempData(ci.Id);
                        Logger.Error("[{0}] - Failed Proccess Install from wrTempData for Id:[{1}], Error: [{2}]", MethodBase.GetCurrentMethod().Name, ci.Id, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Proccess Install from wrTempData: Error: {ex.Message}");
            }
        }



        /// <summary>
        /// Returns the id column of the agent's portal row as text, or "" when the query throws.
        /// Callers in this class test the result with IsNullOrEmpty.
        /// </summary>
        public string GetClientPortalInfoId(string agentGuid)
        {
            try
            {
                var query = "select id from belnetia.fnGetAgentPortalRow(@agentGuid)";
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                };
                return ADOGateway.ExecuteScalarString(query, parameters);

            }
            catch (Exception ex)
            {
                Logger.Error("[{0}] No portal key assignment for agent[{1}]: Error[{2}]", MethodBase.GetCurrentMethod().Name, agentGuid, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Queues the Mac status script directly through ScriptDbHelper, without the already-queued
        /// check that RunBelnetiaScriptNow applies. Errors are only logged.
        /// </summary>
        public void ScheduleMacStatusScript(AdminSessionInfo userInfo, string agentGuid)
        {
            try
            {
                ScriptDbHelper.ExecuteScriptNow(ScriptId.Belnetia_Mac_Get_Scan_Status, agentGuid, 0, userInfo.AdminName);
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}] Failed scheduling MAC status agent procedure for agent[{1}]: Error[{2}]", MethodBase.GetCurrentMethod().Name, agentGuid, ex.Message);
                return;
            }
        }

        /// <summary>
        /// Returns the second '|'-separated field: "a|Trojan.X|c" gives "Trojan.X", and "Trojan.X"
        /// with no separator gives "". A null input throws.
        /// </summary>
        private string ParseLatestThreat(string threat)
        {
            var latestThreatArray = threat.Split('|');
            if (latestThreatArray.Length < 2)
            {
                return "";
            }
            return latestThreatArray[1];
        }

        /// <summary>
        /// Stores a new data status on the agent's ClientStatus row and, for codes 101, 201 and
        /// 202, queues a scan-registry-failed alert. The SQL first clears the client's Status text
        /// when all of these hold: the client is installed, its Status starts with "2|" plus the
        /// API data error prefix, its current DataStatus is the API-error code, and the new code is
        /// not 201. That check reads the old DataStatus, so it must stay ahead of the UPDATE that
        /// overwrites it.
        /// </summary>
        public static void SetDataStatus(string agentGuid, int status, decimal partitionId = 1)
        {
            try
            {
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@dataStatus", DbType.Int32, status)
                };
                // string.Format places three code constants into the SQL text, while the agent id
                // and the new status remain parameters.
                var query = string.Format(@"IF (@dataStatus <> 201 AND (EXISTS (SELECT 1 FROM belnetia.Clients cl JOIN belnetia.ClientStatus cs
ON cl.Id = cs.ClientId
WHERE cl.Id=@agentGuid AND cl.StatusId = {0} AND cl.Status LIKE '2|{1}%' AND cs.DataStatus = {2})))
BEGIN
    UPDATE belnetia.Clients
    SET Status=NULL
    WHERE Id=@agentGuid;
END; 
UPDATE belnetia.clientstatus
SET datastatus=@dataStatus
WHERE clientid=@agentGuid;", Client.StatusId_Installed, Client.SubStatus.ApiDataErrorPrefix, BelnetiaApiHelper.DataStatus_ApiError);

                ADOGateway.ExecuteNonQuery(query, parameters);

                // The last flag passed to TryQueueBelnetiaAlert is false when this alert was
                // already raised at or after the client's last EventDate, and true otherwise. The
                // lookup uses partitionId (default 1), while the queue call uses
                // BelnetiaAlerts.DefaultPartitionId.
                if (status == 201 || status == 101 || status == 202)
                {
                    // decimal.Parse throws for a non-numeric id. The catch logs it after the
                    // status update has already been written.
                    var agentGuidDec = decimal.Parse(agentGuid);
                    var failedScanAlert = HasRecentScanRegistryFailedAlert(agentGuidDec, partitionId, BelnetiaAlerts.ScanRegistryFailedId);
                    var alertHelper = new Alerts.AlertHelper(null);
                    if (failedScanAlert)
                    {
                        alertHelper.TryQueueBelnetiaAlert(BelnetiaAlerts.DefaultPartitionId, BelnetiaAlerts.ScanRegistryFailedId, agentGuidDec, null, false);
                    }
                    else
                    {
                        alertHelper.TryQueueBelnetiaAlert(BelnetiaAlerts.DefaultPartitionId, BelnetiaAlerts.ScanRegistryFailedId, agentGuidDec, null, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}] Failed to set data status for agent[{1}]: Error[{2}]", MethodBase.GetCurrentMethod().Name, agentGuid, ex.Message);
                return;
            }
        }

        /// <summary>
        /// A background job. For every client whose last event is older than the configured number
        /// of days and whose data status is null or outside 101, 201 and 202, it asks the API
        /// helper for a fresh status. It covers all partitions and does not check whether the API
        /// is enabled for any of them.
        /// </summary>
        public void ProcessEndpointHealthCheck()
        {
            try
            {
                // The value is read from belnetia.appconfig, not from the .config file. For
                // example, "3" becomes @days = -3, so dateadd looks back three days. A non-numeric
                // value throws in Convert.ToInt32 and ends the run in the catch.
                string days = GetSingleAppConfig("healthcheck-stale", "3");

                DbParameter[] parameters =
                 {
                    ADOGateway.CreateParameter("@days", DbType.Int32, -Convert.ToInt32(days))
                };

                // get clients that are stale(no data updates in last X days) or bad datastatus from all orgs and groups
                var q = @"select cs.clientid, ISNULL(cs.isexpired, 0) as isexpired, ISNULL(cs.datastatus, 0) as datastatus, cs.eventdate, cs.updatetime, cl.partitionid from belnetia.clientstatus cs
                                join belnetia.clients cl on cl.Id=cs.ClientId
                                where eventdate < dateadd(DAY, @days, getutcdate()) and (datastatus not in (101, 201, 202) or datastatus is null)";

                var dataTable = ADOGateway.FillDataTable(q, parameters);
                if (dataTable == null || dataTable.Rows == null)
                {
                    return;
                }
                // eventdate cannot be NULL here, because the WHERE comparison excludes NULL rows.
                // The list is built before any API call, so a conversion failure on any row ends
                // the run before any client is refreshed.
                var clientStatuses = dataTable.Rows.Cast<DataRow>()
                    .Select(row => new AgentDataStatus()
                    {
                        Id = row["clientid"].ToString(),
                        IsExpired = Convert.ToBoolean(Convert.ToInt16(row["isexpired"])),
                        EventDate = Convert.ToDateTime(row["eventdate"].ToString()),
                        DataStatus = Convert.ToInt32(row["datastatus"]),
                        UpdateTime = Convert.ToDateTime(row["updatetime"].ToString()),
                        PartitionId = Convert.ToDecimal(row["partitionid"])
                    }).ToList();

                // One helper instance serves every client. Each call's result is ignored, and a
                // throw from one call stops the remaining clients.
                var wrApi = new BelnetiaApiHelper();

                foreach (var clientStatus in clientStatuses)
                {
                    Logger.Debug("[{0}]: Execute Endpoint Health Check for [{1}]", MethodBase.GetCurrentMethod().Name, clientStatus.Id);
                    wrApi.GetCurrentClientStatusApi(clientStatus.Id, clientStatus.PartitionId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] - Failed Endpoint Health Check: Error: {ex.Message}");
            }
        }
        /// <summary>
        /// Reads a value from the add-on's appconfig table. The default is bound into the SQL
        /// ISNULL, so a NULL value returns the default, and a key with no row returns it too.
        /// Errors return the default.
        /// </summary>
        public static string GetSingleAppConfig(string key, string defaultVal)
        {
            try
            {
                var query = "select isnull(value, @default) from belnetia.appconfig where keyid=@key";

                DbParameter[] parameters =
                 {
                    ADOGateway.CreateParameter("@key", DbType.String, key),
                    ADOGateway.CreateParameter("@default", DbType.String, defaultVal),
                };

                return ADOGateway.ExecuteScalarString(query, parameters) ?? defaultVal;
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to app config data for key[{key}]: Error[{ex.Message}]");
                return defaultVal;
            }
        }
        /// <summary>
        /// Never throws, because errors are only logged. That is why the queue processors can call
        /// it inside their own catch blocks.
        /// </summary>
        public static void DeleteWrTempData(long id)
        {
            try
            {
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@id", DbType.Int64, id)
                };
                ADOGateway.ExecuteNonQuery("DELETE FROM belnetia.wrTempData WHERE id=@id", parameters);
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to delete wrTempData: ID[{id}]; Error[{ex.Message}]");
            }
        }

        /// <summary>
        /// Turns a UI selection into agent id strings. SelectAll takes every agent from the
        /// session's saved filters, narrowed by wrFilter, and treats ClientIds as exclusions;
        /// otherwise ClientIds is split as the explicit list. Example: SelectAll with ClientIds
        /// "5,7" and filtered agents 5, 6 and 7 gives ["6"]; without SelectAll the result is
        /// ["5","7"]. A failed agent lookup yields an empty array.
        /// </summary>
        public string[] GetClientIdSelArray(ClientListDTO clientList, AdminSessionInfo userInfo, string wrFilter = "")
        {
            var clientIdArray = new string[] { };
            var excludedClientIdArray = new string[] { };
            if (clientList.SelectAll)
            {
                var rSession = RSessionHelper.GetRSession(userInfo, userInfo.AdminId);

                var agents = GetFilteredAgentGuids(userInfo, rSession.FilterViewId, rSession.FilterGroupId, rSession.FilterName, wrFilter);

                if (clientList.ClientIds != null)
                {
                    excludedClientIdArray = clientList.ClientIds.Split(',');
                }

                if (agents != null)
                {
                    var agentGuidLimitedList = new List<string>();
                    foreach (var r in agents)
                    {
                        //Check the table for a specific index
                        if (Array.IndexOf(excludedClientIdArray, r) <= -1)
                        {
                            agentGuidLimitedList.Add(r);
                        }
                    }
                    clientIdArray = agentGuidLimitedList.ToArray();
                }
            }
            else
            {
                // There is no trimming or removal of empty entries: "5,,7" yields an empty string
                // between the two ids. A null ClientIds throws NullReferenceException to the
                // caller.
                clientIdArray = clientList.ClientIds.Split(',');
            }
            return clientIdArray;
        }

        /// <summary>
        /// A background job that schedules a health-check script 10 seconds out on every client
        /// with StatusId 2: the Windows script or the Mac is-installed script, chosen by OS. The
        /// LEFT JOIN keeps clients that have no OS row, but their empty OS string matches neither
        /// case and is skipped. There is no try block, so an error stops the remaining clients and
        /// reaches the caller.
        /// </summary>
        public void ProcessUninstalledEndPointHealthCheck()
        {
            var result = ADOGateway.FillDataTable(@"SELECT C.Id, C.PartitionId, ISNULL(U.osType, '') as OsType FROM Belnetia.Clients C LEFT OUTER JOIN dbo.userIpInfo U ON U.agentGuid = C.Id Where C.StatusId = 2".Trim());

            if (result == null || result.Rows.Count <= 0)
            {
                return;
            }
            var installedEndpoints = result.Rows.Cast<DataRow>()
                .Select(row => new InstalledEndPoint
                {
                    Id = row["Id"].ToString(),
                    OsType = row["OsType"].ToString(),
                    PartitionId = Convert.ToDecimal(row["PartitionId"])
                }).ToList();

            foreach (var installedEndpoint in installedEndpoints)
            {
                var endPointOsType = PridavexHelper.ParseOsType(installedEndpoint.OsType);
                switch (endPointOsType)
                {
                    case OsType_Windows:
                        StaggerBelnetiaScript("*system*", installedEndpoint.Id, ScriptId.WR_Install_HealthCheck_6432, 10);
                        break;
                    case OsType_MacOs:
                        StaggerBelnetiaScript("*system*", installedEndpoint.Id, ScriptId.WR_Mac_HealthCheck_IsInstalled, 10);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the client's StatusId and returns 0 when the query throws.
        /// RunBelnetiaScriptNowIfInstalled compares this value with Client.StatusId_Installed.
        /// </summary>
        public static int GetBelnetiaInstallStatus(string agentGuid)
        {
            try
            {
                DbParameter[] parameters =
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                };
                return ADOGateway.ExecuteScalarInt("select statusid from belnetia.clients where id=@agentGuid", parameters);
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to get belnetia client install status for agent[{agentGuid}]: Error[{ex.Message}]");
                return 0;
            }
        }

        /// <summary>
        /// Finds clients held in the installing status for longer than InstallingGraceDelay and
        /// hands each row to EndpointRemediationHelper. The item method wraps each row in its own
        /// try block, so one failure doesn't stop the rest.
        /// </summary>
        public void ProcessInstallingRemediationTask()
        {
            var ageBefore = EndpointRemediationHelper.InstallingGraceDelay;
            var statusId = Client.StatusId_Installing;

            var table = GetClientsForStatus(statusId, ageBefore);

            if (table == null || table.Rows.Count == 0)
                return;

            foreach (DataRow row in table.Rows)
            {
                ProcessInstallingRemediationTaskItem(row);
            }
        }

        /// <summary>
        /// helper stays null if the constructor throws, so the log then shows an empty agent id.
        /// </summary>
        void ProcessInstallingRemediationTaskItem(DataRow row)
        {
            EndpointRemediationHelper helper = null;

            try
            {
                helper = new EndpointRemediationHelper(row);
                helper.ProcessInstallingRemediationTask();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to do installing remediation agent[{helper?.AgentGuid}]: Error[{ex.Message}]");
            }
        }

        /// <summary>
        /// The uninstalling counterpart of the installing task. It uses UninstallingGraceDelay as
        /// the age threshold and the same per-row error isolation.
        /// </summary>
        public void ProcessUninstallingRemediationTask()
        {
            var ageBefore = EndpointRemediationHelper.UninstallingGraceDelay;
            var statusId = Client.StatusId_Uninstalling;

            var table = GetClientsForStatus(statusId, ageBefore);

            if (table == null || table.Rows.Count == 0)
                return;

            foreach (DataRow row in table.Rows)
            {
                ProcessUninstallingRemediationTaskItem(row);
            }
        }

        /// <summary>
        /// Handles errors the same way as the installing item method: it logs the helper's agent id
        /// when the helper was created and an empty id otherwise.
        /// </summary>
        void ProcessUninstallingRemediationTaskItem(DataRow row)
        {
            EndpointRemediationHelper helper = null;

            try
            {
                helper = new EndpointRemediationHelper(row);
                helper.ProcessUninstallingRemediationTask();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to do uninstalling remediation agent[{helper?.AgentGuid}]: Error[{ex.Message}]");
            }
        }

        /// <summary>
        /// Retries clients that are installed but whose DataStatus is the API-error code, one
        /// helper per row.
        /// </summary>
        public void ProcessEndpointApiErrorRemediationTask()
        {
            var sh = new SettingsHelper();
            // The API setting is read for partition 1 only, and that single setting gates the task
            // for clients in every partition.
            if (!sh.IsUnityApiEnabled(1))
            {
                Logger.Warn("Skipping Endpoint Api Error Remediation: Unity API is not enabled");
                return;
            }

            // A zero age selects any client whose StatusUpdateDate is before the current time, so
            // no grace period applies.
            var ageBefore = TimeSpan.Zero;
            var statusId = Client.StatusId_Installed;
            var statusIds = new[] { BelnetiaApiHelper.DataStatus_ApiError };

            var table = GetClientsForStatus(statusId, ageBefore, statusIds);

            if (table == null || table.Rows.Count == 0)
                return;

            foreach (DataRow row in table.Rows)
            {
                ProcessEndpointApiErrorRemediationTaskItem(row);
            }
        }

        void ProcessEndpointApiErrorRemediationTaskItem(DataRow row)
        {
            EndpointRemediationHelper helper = null;

            try
            {
                helper = new EndpointRemediationHelper(row);
                helper.ProcessEndpointApiErrorRemediationTask();
            }
            catch (Exception ex)
            {
                Logger.Error($"[{MethodBase.GetCurrentMethod().Name}] Failed to do endpoint api error remediation agent[{helper?.AgentGuid}]: Error[{ex.Message}]");
            }
        }

        /// <summary>
        /// Gets clients with the given status.
        /// </summary>
        /// <param name="olderThan">olderThan StatusUpdateDate.</param>
        /// <param name="dataStatuses">Specific dataStatuses to check for, or leave unspecified to check for any Data Status including null.</param>
        /// <returns>DataTable with a row for each record found.</returns>
        DataTable GetClientsForStatus(int statusId, TimeSpan olderThan, params int[] dataStatuses)
        {
            // beforeDate is UTC now minus the age. With olderThan set to 30 minutes at 12:00 UTC,
            // only clients whose StatusUpdateDate is before 11:30 are returned. Rows with a NULL
            // StatusUpdateDate never pass the < test.
            var parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@statusId", DbType.Int32, statusId),
                ADOGateway.CreateParameter("@beforeDate", DbType.DateTime, DateTime.UtcNow.Subtract(olderThan)),
            };

            string dataStatusCheck = string.Empty;
            // The status codes are integers joined into an IN list. Because ClientStatus is
            // left-joined, filtering on cs.DataStatus drops clients with no ClientStatus row. With
            // no codes, those clients come back with DataStatus 0.
            if (dataStatuses != null && dataStatuses.Length > 0)
            {
                dataStatusCheck = " AND cs.DataStatus IN (" + string.Join(",", dataStatuses) + ")";
            }
            // Returns every belnetia.Clients column plus DataStatus, OS type, portal key and
            // online flag, ordered oldest status change first.
            return ADOGateway.FillDataTable("SELECT cl.*, ISNULL(cs.DataStatus, 0) AS DataStatus, uii.osType, ISNULL(pi.PortalKey, '') AS PortalKey,\r\n    ISNULL(albl.online, 0) AS Online\r\n" +
"FROM belnetia.Clients cl LEFT OUTER JOIN dbo.userIpInfo uii on cl.Id= uii.agentGuid\r\n    LEFT OUTER JOIN belnetia.ClientStatus cs on cl.Id=cs.ClientId\r\n    LEFT OUTER JOIN belnetia.PortalInfo pi on cl.PortalId=pi.Id\r\n    LEFT OUTER JOIN vagentlabel albl ON albl.agentGuid = cl.Id" +
$"\r\nWHERE (cl.StatusUpdateDate < @beforeDate) AND (cl.StatusId = @statusId) {dataStatusCheck}\r\nORDER BY StatusUpdateDate", parameters);
        }

        /// <summary>
        /// True when LastAlerts holds this alert for the agent and partition at or after the
        /// client's last EventDate, with both times cast to smalldatetime (minute precision). A
        /// missing ClientStatus row makes the subquery NULL and the result false. Any error also
        /// returns false.
        /// </summary>
        static bool HasRecentScanRegistryFailedAlert(decimal agentGuid, decimal partitionId, int alertId)
        {
            try
            {
                var query = $@"SELECT TOP 1 1 FROM belnetia.LastAlerts 
                        WHERE AgentGuid = @agentGuid AND AlertId = @alertId AND PartitionId = @partitionId AND
                        CAST(AlertDateTime AS smalldatetime)  >= ( SELECT CAST([EventDate] AS smalldatetime) FROM [ksubscribers].[belnetia].[ClientStatus]
                        WHERE [ClientId] = @agentGuid AND PartitionId = @partitionId)";
                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId)
                };

                return ADOGateway.ExecuteScalarInt(query, parameters) >= 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same test as HasRecentScanRegistryFailedAlert, but against LastThreatSeen. An
        /// alert counts as recent if it was raised no earlier than the latest threat, to the
        /// minute.
        /// </summary>
        public static bool HasRecentActiveThreatAlert(decimal agentGuid, decimal partitionId, int alertId)
        {
            try
            {
                var query = $@"SELECT TOP 1 1 FROM belnetia.LastAlerts 
                        WHERE AgentGuid = @agentGuid AND AlertId = @alertId AND PartitionId = @partitionId AND
                        CAST(AlertDateTime AS smalldatetime)  >= ( SELECT CAST([LastThreatSeen] AS smalldatetime) FROM [ksubscribers].[belnetia].[ClientStatus]
                        WHERE [ClientId] = @agentGuid AND PartitionId = @partitionId)";
                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId)
                };

                return ADOGateway.ExecuteScalarInt(query, parameters) >= 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion DB CRUD
    }
}
