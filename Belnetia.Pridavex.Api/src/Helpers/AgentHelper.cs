/*
 * Serves agent data for an admin API and manages each agent's user-profile folder on disk. Each
 * query method builds SQL with ADOGateway parameters, loads a DataTable through
 * ADOGateway.FillDataTable, maps its rows to model objects and wraps them in a result object with
 * Success, totals and message text. The filtered agent list reads its filter from the admin
 * session and then uses the static GetFilterFromSql and GetFilterWhereSql to build the query. The
 * log methods load every matching row, count it, and then cut a page out in memory. The
 * profile-folder methods build paths from the agent id and a relative path, and IsInFolder checks
 * each path before listing or deleting anything.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Common.Models.Paging;
using Belnetia.Pridavex.Data.Models;
using NLog;
using System.IO;
using Pridavex.Commons.Utility;
using System.Web.Http;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Has no instance state apart from the static logger, so the methods can be called in any
    /// order. Every database call goes through the static ADOGateway.
    /// </summary>
    public class AgentHelper
    {
        /// <summary>
        /// One NLog logger named after this class, shared by all instances. The catch blocks that
        /// build a logMessage write it here at Error level before returning the same text.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns the single agent inside a one-element list, so callers can handle it like the
        /// list endpoints. The partitionId condition limits the lookup to the caller's partition,
        /// so an agent in another partition yields no rows.
        /// </summary>
        public AgentListResult GetAgent(decimal agentGuid, AdminSessionInfo userInfo)
        {
            var sql =
                    @"select va.displayName, va.online, va.agentGuidStr, va.currentLogin,
                                mt.machGroupGuid, ui.computerName, ui.osInfo, ui.osType, ui.defaultGateway,
                                ui.ipAddress, ui.macAddr, machGroupGuid
                            from vAgentLabel va
                                JOIN machNameTab mt ON mt.agentGuid = va.agentGuid
                                JOIN userIpInfo ui ON ui.agentGuid = va.agentGuid
                            where va.agentGuid = @agentGuid 
                                and mt.partitionId = @partitionId
                            order by mt.displayName";
            var param = new DbParameter[]
            {
                ADOGateway.CreateParameter("@partitionId",DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentGuid)
            };
            try
            {
                // Only the first row is read. If the inner joins find nothing (an unknown agent,
                // another partition, or no userIpInfo or machNameTab row), Rows[0] throws
                // IndexOutOfRangeException and the catch returns Success false.
                var result = ADOGateway.FillDataTable(sql, param);
                var model = new Agent
                {
                    AgentGuid = result.Rows[0]["agentGuidStr"].ToString(),
                    DisplayName = result.Rows[0]["displayName"].ToString(),
                    OsInfo = result.Rows[0]["osInfo"].ToString(),
                    OsType = result.Rows[0]["osType"].ToString(),
                    OnlineStatus = result.Rows[0]["online"].ToString(),
                    IpAddress = result.Rows[0]["ipAddress"].ToString(),
                    CurrentUser = result.Rows[0]["currentLogin"].ToString(),
                    MacAddress = result.Rows[0]["macAddr"].ToString(),
                    ComputerName = result.Rows[0]["computerName"].ToString(),
                    groupId = result.Rows[0]["machGroupGuid"].ToString(),
                };
                return new AgentListResult { Success = true, agents = new List<Agent> { model } };
            }
            catch (Exception ex)
            {
                // Failures from the query and from the row mapping both end here. Nothing is
                // logged; the exception message travels back only in LogMessage.
                return new AgentListResult { Success = false, LogMessage = ex.Message };
            }
            
        }

       public void GetAgentAlarmList(decimal agentGuid, int lastHours)
        {
            var sql = "";
            try
            {
                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@hour", DbType.Int32, lastHours),
                };

                sql = @"select ma.monitorAlarmId, 
                                        ma.MonitorName, 
                                        ma.Eventtype, 
                                        at.name as alertName, 
                                        ma.Message, 
                                        ma.AlarmSubject, 
                                        ma.AlarmEmail, 
                                        ma.eventTime, 
                                        ma.TicketId, 
                                        ma.LogValue 
                                from vMonitorAlarm ma
                                left outer join monitoralerttype at on at.monitorAlertTypeId=ma.eventtype
                                and ma.agentGuid=@agentGuid
                                and ma.eventtime >= DATEADD(HOUR, -@hour, getutcdate()) order by eventDateTime desc";
                var result = ADOGateway.FillDataTable(sql, param);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes view, group and name from the session that RSessionHelper returns for this admin
        /// and hands them to the full overload. The list therefore follows the admin's stored
        /// filter, not values in the request.
        /// </summary>
        public AgentListResult GetFilteredAgents(AdminSessionInfo userInfo, int draw, int start = 0, int limit = 100, string sortingProperty = "DisplayName", string sortingDir = "ASC")
        {
            var session = RSessionHelper.GetRSession(userInfo, userInfo.AdminId);

            return GetFilteredAgents(userInfo, session.FilterViewId, session.FilterGroupId, session.FilterName, draw, start, limit, sortingProperty, sortingDir);
        }

        /// <summary>
        /// Loads all matching agents, counts them, sorts them by a reflected Agent property, fills
        /// in their status HTML, and only then cuts out the requested window. draw is echoed back
        /// unchanged so the caller can match responses to requests.
        /// </summary>
        public AgentListResult GetFilteredAgents(AdminSessionInfo userInfo, decimal view, string group, string name, int draw, int start = 0, int limit = 100, string sortingProperty = "DisplayName", string sortingDir = "ASC")
        {
            // The name filter turns "*" into the SQL wildcard "%" and appends a trailing "%". For
            // example, "web*01" becomes "web%01%", which matches names that start with "web" and
            // contain "01" later. name must not be null, because Replace is called on it.
            var whereParam = new DbParameter[]
            {
                ADOGateway.CreateParameter("@displayName", DbType.String,name.Replace('*', '%') + "%"),
                ADOGateway.CreateParameter("@partitionId",DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName",DbType.String, userInfo.ScopeName),
                ADOGateway.CreateParameter("@GroupId",DbType.String, group),
            };

            // The query text is built before the try block. An exception from GetFilterWhereSql,
            // such as an unparseable group list, therefore reaches the caller instead of becoming
            // a failure result. {0} receives the optional filter-view join and {1} the group and
            // name conditions; rows with online 199 are excluded.
            var sql = string.Format(@"
              SELECT mt.agentGuid as id, albl.displayName,
                  albl.online, albl.currentlogin
                  from machNameTab mt 
                  JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                  INNER JOIN dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid
                  {0} WHERE mt.partitionId=@partitionId and albl.online != 199 {1} 
                  ", GetFilterFromSql(view), GetFilterWhereSql(group, name));

            try
            {
                var result = ADOGateway.FillDataTable(sql, whereParam);

                var models = result.Rows.Cast<DataRow>().Select(row => new Agent
                {
                    AgentGuid = row["id"].ToString(),
                    DisplayName = row["displayName"].ToString(),
                    OnlineStatus = (row["online"].ToString()),
                    CurrentUser = row["currentlogin"].ToString(),
                    AgentStatus = string.Format("<a onclick=\"return singleMach(event, '' + {0} + '');\" href=\"#", decimal.Parse(row["id"].ToString())) + decimal.Parse(row["id"].ToString()) + "\"><span style=\"white-space:nowrap; margin-right: 4px\" onclick=\"hideAgentDash();\" onmouseover=\"myMouseOver('" + decimal.Parse(row["id"].ToString()) + "', event)\" onmouseout=\"exitIcon()\"><img style=\"position:relative; margin-top:2px; height: 20px; width: 20px\" src=\"/gicore/giadmin/img/agentstatus/{0}\"></span></a>",
                }).ToList();

                // Counted before paging, so recordsTotal and recordsFiltered both hold the full
                // match count. For example, 250 matching agents with limit 100 report 250 and
                // return a page of 100.
                var totalCount = models.Count();

                var sortProp = new SortProperty
                {
                    property = sortingProperty,
                    direction = sortingDir
                };

                //keep in mind, all columns properties need to exist on the agent model
                PropertyInfo propInfo = typeof(Agent).GetProperty(sortProp.property);
                // An unknown sortingProperty does not fail: Type.GetProperty returns null and
                // sorting falls back to DisplayName. The lookup is case-sensitive, so
                // "displayname" also falls back.
                if (propInfo == null)
                {
                    propInfo = typeof(Agent).GetProperty("DisplayName");
                }

                // Only "asc", in any letter case, sorts ascending; every other direction value
                // sorts descending. The sort keys are the property values boxed as object,
                // compared through the default comparer of their runtime type.
                var sortedList = sortProp.direction.ToLower() == "asc"
                                     ? models.OrderBy(x => propInfo.GetValue(x, null)).ToList()
                                     : models.OrderByDescending(x => propInfo.GetValue(x, null)).ToList();

                sortedList.ForEach(x => x.AgentStatus = string.Format(x.AgentStatus, x.StatusIcon));

                // start is a zero-based row offset and limit a page size. For example, start 200
                // with limit 100 returns rows 201 to 300. An offset past the end gives an empty
                // page while the counts still report the full total.
                var resultModels = sortedList.Skip(start).Take(limit).ToList();
                
                return new AgentListResult
                {
                    agents = resultModels, 
                    data = resultModels,
                    Success = true,
                    UserMessage = sql,
                    recordsTotal = totalCount,
                    recordsFiltered = totalCount,
                    draw = draw
                };
            }
            catch (Exception ex)
            {
                // On failure the caller gets the generated SQL in LogMessage and the exception
                // text in UserMessage. The draw and count fields keep their defaults.
                return new AgentListResult
                {
                    Success = false,
                    LogMessage = sql,
                    UserMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns an extra INNER JOIN whose object name is dbo.fvFilterView followed by the view
        /// number; view 17 joins dbo.fvFilterView17 and keeps only the agents it lists. View 0 or
        /// below returns an empty string, so no view filter applies. The fragment relies on the
        /// alias mt used in GetFilteredAgents.
        /// </summary>
        public static string GetFilterFromSql(decimal view)
        {
            var joinSql = "";
            if (view > 0)
            {
                joinSql += string.Format(" INNER JOIN dbo.fvFilterView{0} v on v.agentGuid = mt.agentGuid", view);
            }
            return joinSql;
        }

        /// <summary>
        /// Builds the AND conditions appended after the partition check. group is a comma-separated
        /// list of ids, and every entry goes through decimal.Parse. An empty string or any
        /// non-numeric entry therefore throws FormatException instead of being ignored.
        /// </summary>
        public static string GetFilterWhereSql(string group, string name)
        {
            var whereSql = "";
            var groups = Array.ConvertAll(group.Split(new[] { ',' }), decimal.Parse);
            // Only the first id decides whether a group filter applies; a first value of 0 or
            // below means no group restriction. For "12,34", agents match if their machGroupGuid
            // is 12 or 34, or belongs to a machGroup whose orgFK is 12 or 34. The list passes
            // through SqlSanitize and then fills both IN lists.
            if (groups.Length > 0 && groups[0] > 0)
            {
                whereSql += string.Format(" AND (mt.machGroupGuid in ({0}) OR mt.machGroupGuid in (select mg.machGroupGuid from dbo.machGroup mg where mg.orgFK in ({0}))) ", SqlUtility.SqlSanitize(@group));
                // Whenever name is non-empty, the name condition is added in both branches. It
                // refers to @displayName, which the caller must supply among the parameters.
                if (name.Length > 0)
                {
                    whereSql += " AND mt.displayName like @displayName ";
                }
            }
            else if (name.Length > 0)
            {
                whereSql += " AND mt.displayName like @displayName ";
            }
            return whereSql;
        }

        /// <summary>
        /// Gets the list of pending and recurring procedures for a specific agent
        /// </summary>
        /// <param name="agentGuid">agent unique id</param>
        /// <param name="userInfo">admin session information</param>
        /// <returns>Object containing all pending procedures</returns>
        public AgentProcedurePendingResult GetAgentPendingProcedures(decimal agentGuid, AdminSessionInfo userInfo)
        {
            // sql is declared outside the try so the catch can report the query text. It stays
            // empty if the failure came before the assignment.
            var sql = "";
            try
            {
                var dataHelper = new DataHelper();

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                };

                // Four UNION branches feed one list. The first two take schedType 0 and schedType
                // 2 rows from scriptAssignment. The third takes schedType 1 rows from
                // Hermes.vScriptEventStatus that have no schedType 0 assignment for this agent.
                // The fourth takes status rows with no scriptId, reported as scriptId 0. scheduler
                // is 0 for the first two branches and 1 for the others. UNION drops rows that are
                // identical across branches, and ORDER BY sorts the combined set by
                // execScriptTime, newest first.
                sql = @"SELECT a.scriptId, i.scriptName, a.execScriptTime, a.runCount, a.execPeriod, a.schedType,
                        ISNULL(a.runAtTime,0) AS runAtTime, ISNULL(a.monthPeriod,0) AS monthPeriod, a.actionAdmin, 0 AS scheduler
                        FROM scriptAssignment a LEFT OUTER JOIN scriptIdTab i ON a.scriptId=i.scriptId
                        WHERE a.agentGuid=@agentGuid AND a.schedType=0
                            UNION
                        SELECT a.scriptId, i.scriptName, a.execScriptTime, a.runCount, a.execPeriod, a.schedType,
                        ISNULL(a.runAtTime,0) AS runAtTime, ISNULL(a.monthPeriod,0) AS monthPeriod, a.actionAdmin, 0 AS scheduler
                        FROM scriptAssignment a LEFT OUTER JOIN scriptIdTab i ON a.scriptId=i.scriptId
                        WHERE a.agentGuid=@agentGuid AND a.schedType=2
                            UNION
                        SELECT a.scriptId, i.scriptName, a.nextRunTime AS execScriptTime, 1 as runCount, 0 as execPeriod, a.schedType,
                        ISNULL(a.runAtTime,0) AS runAtTime, 0 AS monthPeriod, a.actionAdmin, 1 AS scheduler
                        FROM Hermes.vScriptEventStatus a LEFT OUTER JOIN scriptIdTab i ON a.scriptId=i.scriptId
                        LEFT OUTER JOIN scriptAssignment sa ON a.scriptId=sa.scriptId and sa.agentGuid=@agentGuid
                        WHERE a.agentGuid=@agentGuid AND a.schedType=1
                        AND a.scriptId NOT IN (SELECT scriptId FROM scriptAssignment WHERE agentGuid=@agentGuid AND schedType = 0)
                        AND a.scriptId IS NOT NULL AND a.nextRunTime IS NOT NULL
                            UNION
                        SELECT  0 AS scriptId, a.ScheduledItemName AS scriptName, a.nextRunTime AS execScriptTime, 1 as runCount,
                        0 as execPeriod, a.schedType, ISNULL(a.runAtTime,0) AS runAtTime, 0 AS monthPeriod, a.actionAdmin,
                        1 AS scheduler FROM Hermes.vScriptEventStatus a WHERE a.agentGuid=@agentGuid
                        AND a.scriptId IS NULL AND a.nextRunTime IS NOT NULL
                        ORDER BY execScriptTime DESC";

                var result = ADOGateway.FillDataTable(sql, param);
                // The column names here are lower case while the query aliases are mixed case. A
                // DataRow lookup by name falls back to a case-insensitive match, so "actionadmin"
                // finds actionAdmin. A NULL execScriptTime makes Convert.ToDateTime throw, which
                // sends the whole call to the catch instead of skipping that row.
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentProcedurePending
                {
                    AgentGuid = agentGuid,
                    AdminName = row["actionadmin"].ToString(),
                    ExecPeriod = Convert.ToInt32(row["execperiod"]),
                    MonthPeriod = Convert.ToInt32(row["monthperiod"]),
                    RunAtTime = Convert.ToDateTime(row["execscripttime"]),
                    RunAtTimeTicks = dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["execscripttime"])),
                    RunCount = Convert.ToInt32(row["runcount"]),
                    ScheduleType = Convert.ToInt32(row["schedtype"]),
                    Scheduler = Convert.ToInt32(row["scheduler"]),
                    Name = row["scriptName"].ToString(),
                    ScriptId = Convert.ToInt32(row["scriptId"].ToString())
                }).ToList();
                // Total is the number of rows returned, because no paging is applied here.
                return new AgentProcedurePendingResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // The catch returns four separate pieces of diagnostic text: a user-facing message
                // naming the agent, the exception message, its stack trace, and the SQL that was
                // being run.
                return new AgentProcedurePendingResult
                {
                    UserMessage = string.Format("Error trying to retrieve the agent procedure history for agentGuid({0})", agentGuid),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", sql),
                    Success = false
                };
            }
        }

        /// <summary>
        /// Gets the list of unique procedures applied to an agent
        /// </summary>
        /// <param name="agentGuid">agent unique id</param>
        /// <param name="numRows">maximum number of rows to return</param>
        /// <returns>Object containing all executed procedures (unique)</returns>
        public AgentProcedureLogResult GetAgentProcedureLog(decimal agentGuid, int? numRows = 100)
        {
            var sql = "";
            try
            {
                var dataHelper = new DataHelper();

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                };

                // numRows is formatted into TOP, so the default gives TOP 100. An explicit null
                // formats as nothing, leaving "TOP " with no number; the database rejects that
                // query and the catch builds the failure result. Entries come newest first.
                sql = string.Format(@"SELECT TOP {0} scriptName, eventTime, description,
                            ISNULL(actionAdmin,N'') AS actionAdmin, scriptId
                            FROM scriptLog WHERE agentGuid=@agentGuid
                            ORDER BY eventTime DESC", numRows);

                var result = ADOGateway.FillDataTable(sql, param);
                // EventTime is converted with DataHelper.GetDateTimeTicks, the same helper the
                // pending-procedure list uses. The admin-note and log methods further down use
                // Utility.ToUnixTime instead.
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentProcedureLog
                {
                    EventTime = dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["eventTime"])),
                    Description = row["description"].ToString(),
                    Name = row["scriptName"].ToString(),
                    AdminName = row["actionAdmin"].ToString(),
                    ScriptId = row["scriptId"].ToString()
                }).ToList();
                return new AgentProcedureLogResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    LogMessage = "Success"
                };
            }
            catch (Exception ex)
            {
                return new AgentProcedureLogResult
                {
                    UserMessage = string.Format("Error trying to retrieve the agent procedure history for agentGuid({0})", agentGuid),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", sql)
                };
            }
        }

        /// <summary>
        /// Returns at most one entry: the newest scriptLog row for this agent and script. If the
        /// script has no log row for the agent, Data is empty and Total is 0.
        /// </summary>
        public AgentProcedureLogResult GetLastAgentProcedureLog(decimal agentGuid, int scriptId)
        {
            var sql = "";
            try
            {
                var dataHelper = new DataHelper();

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId)
                };

                sql = @"SELECT TOP 1 scriptName, eventTime, description,
                            ISNULL(actionAdmin,N'') AS actionAdmin, scriptId
                            FROM scriptLog WHERE agentGuid=@agentGuid and scriptId=@scriptId
                            ORDER BY eventTime DESC";

                var result = ADOGateway.FillDataTable(sql, param);
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentProcedureLog
                {
                    EventTime = dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["eventTime"])),
                    Description = row["description"].ToString(),
                    Name = row["scriptName"].ToString(),
                    AdminName = row["actionAdmin"].ToString(),
                    ScriptId = row["scriptId"].ToString()
                }).ToList();
                return new AgentProcedureLogResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    LogMessage = "Success"
                };
            }
            catch (Exception ex)
            {
                return new AgentProcedureLogResult
                {
                    UserMessage = string.Format("Error trying to retrieve the agent procedure history for agentGuid({0})", agentGuid),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", sql)
                };
            }
        }

        public AgentProcedureLogResult GetAgentProcedureHistory(decimal agentGuid, int? numRows = 100)
        {
            var sql = "";
            try
            {
                var dataHelper = new DataHelper();

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                };

                // Restricted to descriptions that start with "Script Summary:". The N prefix makes
                // the pattern a Unicode literal, and the trailing % makes it a prefix match.
                // numRows behaves as in GetAgentProcedureLog, including the null case.
                sql = string.Format(@"SELECT TOP {0} scriptName, eventTime, description,
                            ISNULL(actionAdmin,N'') AS actionAdmin, scriptId
                            FROM scriptLog WHERE agentGuid=@agentGuid AND description LIKE N'Script Summary:%'
                            ORDER BY eventTime DESC", numRows);

                var result = ADOGateway.FillDataTable(sql, param);
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentProcedureLog
                {
                    EventTime = dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["eventTime"])),
                    Description = row["description"].ToString(),
                    Name = row["scriptName"].ToString(),
                    AdminName = row["actionAdmin"].ToString(),
                    ScriptId = row["scriptId"].ToString()
                }).ToList();
                return new AgentProcedureLogResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // The message names the running method through reflection and carries the agent
                // and the row limit. It is logged and also returned, so the caller sees the same
                // text as the log.
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentGuid}]; Where:[{numRows}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new AgentProcedureLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets a list of admin notes applied to an agent
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="agentLog">Filter options for grabbing the notes. Agent guid, start time, etc</param>
        /// <returns>List of admin notes</returns>
        public AgentAdminNotesResult GetAgentAdminNotes(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                var filter = "";

                // Search must not be null. An empty search adds no condition; @search is still
                // passed below but no condition refers to it. Non-empty text matches anywhere in
                // the description because it is wrapped in % on both sides.
                if (agentLog.Search.Length > 0)
                {
                    filter += " AND description like @search ";
                }
                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, agentLog.StartTime)
                };
                // The stored eventtime is compared with @startTime without shifting, while the
                // returned eventtime is shifted by the admin's offset in minutes. An offset of
                // -300 moves a stored time five hours earlier for display. Notes come newest
                // first.
                var sql = string.Format(@"SELECT DATEADD(mi, @tzMinOffset, eventtime) AS eventtime, 
                            description, sessionAdmin, Id 
                        FROM dbo.adminNotesLog WITH(NOLOCK)
                        WHERE agentGuid=@agentGuid and eventtime <= @startTime {0}
                        ORDER BY eventtime desc", filter);

                var result = ADOGateway.FillDataTable(sql, param);

                // Pages in memory after the full result is loaded. Page is 1-based, so Page 3 with
                // PageSize 20 skips 40 rows and takes the next 20. ReadOnly is true for notes by
                // any other admin, using an exact case-sensitive name comparison. The shifted time
                // goes through its string form and DateTime.Parse before ToUnixTime.
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentAdminNotes
                {
                    EventTime = Utility.ToUnixTime(DateTime.Parse((row["eventtime"]).ToString())),
                    AdminName = (row["sessionAdmin"]).ToString(),
                    Note = (row["description"]).ToString(),
                    Id = (row["Id"]).ToString(),
                    ReadOnly = row["sessionAdmin"].ToString() != userInfo.AdminName
                }).Skip(((agentLog.Page - 1) * agentLog.PageSize)).Take(agentLog.PageSize).ToList();

                // Total counts all matching rows, not just the page, so the caller can compute the
                // page count.
                return new AgentAdminNotesResult
                {
                    Success = true,
                    Total = result.Rows.Count,
                    Data = models
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentLog.AgentGuid}]; Where:[{agentLog.Search}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new AgentAdminNotesResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets the device info screen data
        /// </summary>
        /// <param name="agentGuid">Agent unique Id</param>
        /// <returns>A device info object</returns>
        public DeviceInfoResult GetDeviceInfo(decimal agentGuid)
        {
            // Unlike the other query methods, this one has no try/catch; query and mapping errors
            // propagate to the caller.
            var param = new DbParameter[]
            {
                ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentGuid)
            };

            // The inner joins need rows in useripinfo, users and vagentlabel, so an agent missing
            // any of them returns no row. agentCountry and kcache.devicesummary are outer joins
            // whose missing columns become NULL or the ISNULL defaults. workgroupDomainName goes
            // to domainName when workgroupdomainType is 3 and to workgroupName when it is 2;
            // otherwise both are empty.
            const string sql = @"
                SELECT mt.agentguid, ISNULL(mt.displayname, '') AS displayname, ISNULL(mt.groupname, '') as groupname,
                    ip.computername, ip.ipaddress, ip.ipv6address, ip.defaultgateway,
                    ip.dnsserver1, ip.dnsserver2, ip.primarywinsserver, ip.connectiongatewayip,
                    ip.ostype, ip.osinfo, ip.macaddr, us.admincontact, us.contactemail, us.contactname,
                    us.contactphone, us.contactnotes,
                    CASE WHEN us.workgroupdomainType = 3 THEN us.workgroupDomainName
                    ELSE '' END as domainName,
                    CASE WHEN us.workgroupdomainType = 2 THEN us.workgroupDomainName
                    ELSE '' END as workgroupName,
                    agtC.gatewayCountry as country, ip.loginname, ip.lastloginname,
                    isnull(kds.alarmcount, 0) as alarmcount, isnull(kds.ticketcount, 0) as ticketcount,
                    isnull(vagt.online, 0) as onlinestatus, isnull(vagt.tooltipnotes, '') as tooltipnotes
                FROM machnametab mt WITH (NOLOCK) JOIN useripinfo ip WITH (NOLOCK)
                  ON ip.agentguid=mt.agentguid JOIN users us WITH (NOLOCK)
                  ON us.agentguid=mt.agentguid JOIN vagentlabel vagt
                  ON vagt.agentguid=mt.agentguid LEFT OUTER JOIN agentCountry agtC
                  ON agtC.agentGuid=mt.agentGuid LEFT OUTER JOIN kcache.devicesummary kds WITH (NOLOCK)
                  ON kds.agentguidfk=mt.agentguid
                WHERE mt.agentGuid=@agentGuid";

            var result = ADOGateway.FillDataTable(sql, param);

            // Single throws InvalidOperationException when the query returns no row, or more than
            // one, for example when an outer-joined table holds two rows for the agent.
            // OnlineStatus parses the ISNULL-defaulted value, so a missing status reads as 0.
            var device = result.Rows.Cast<DataRow>().Select(row => new DeviceInfo
            {
                AgentGuid = row["agentGuid"].ToString(),
                DisplayName = row["displayname"].ToString(),
                ComputerName = row["computername"].ToString(),
                ConnectionGateway = row["connectiongatewayip"].ToString(),
                ContactEmail = row["contactemail"].ToString(),
                ContactName = row["contactname"].ToString(),
                ContactNotes = row["contactnotes"].ToString(),
                ContactPhone = row["contactphone"].ToString(),
                CurrentLogin = row["loginname"].ToString(),
                LastLoggedOnUser = row["lastloginname"].ToString(),
                IpAddress = row["ipaddress"].ToString(),
                IpV6Address = row["ipv6address"].ToString(),
                MacAddress = row["macaddr"].ToString(),
                DefaultGateway = row["defaultgateway"].ToString(),
                DnsServerIp1 = row["dnsserver1"].ToString(),
                DnsServerIp2 = row["dnsserver2"].ToString(),
                OperatingSystem = row["ostype"].ToString(),
                OsInfo = row["osinfo"].ToString(),
                PrimaryWinsServer = row["primarywinsserver"].ToString(),
                GroupName = row["groupname"].ToString(),
                AdminContact = row["admincontact"].ToString(),
                ToolTipNotes = row["tooltipnotes"].ToString(),
                OnlineStatus = Convert.ToInt32(row["onlinestatus"].ToString()),
                Country = row["country"].ToString(),
                DomainName = row["domainName"].ToString(),
                WorkgroupName = row["workgroupName"].ToString()
            }).Single();

            return new DeviceInfoResult { Device = device };
        }

        /// <summary>
        /// Gets a list of audit logs applied to an agent
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="agentLog">Filter options for grabbing the logs. Agent guid, start time, etc</param>
        /// <returns>List of agent logs</returns>
        public AgentConfigLogResult GetAgentConfigLog(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                var filter = "";

                // Search must not be null. An empty search adds no condition, while non-empty text
                // is matched anywhere in the description through the %...% parameter.
                if (agentLog.Search.Length > 0)
                {
                    filter += " AND description like @search";
                }

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, agentLog.StartTime)
                };
                // Same time handling as the admin-notes query: rows are filtered on the stored
                // time, the returned time is shifted by the admin's minute offset, and the newest
                // come first.
                var sql = string.Format(@"SELECT DATEADD(mi, @tzMinOffset, eventtime) AS eventtime, 
                            description 
                        FROM configlog WITH(NOLOCK)
                        WHERE agentGuid=@agentGuid and eventtime <= @startTime {0}
                        ORDER BY eventtime desc", filter);

                var result = ADOGateway.FillDataTable(sql, param);

                // Pages in memory as in GetAgentAdminNotes, with a 1-based Page. Total below still
                // counts every matching row.
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentConfigLog
                {
                    Info = row["description"].ToString(),
                    EventTime = Utility.ToUnixTime(DateTime.Parse((row["eventtime"]).ToString()))
                }).Skip(((agentLog.Page - 1) * agentLog.PageSize)).Take(agentLog.PageSize).ToList();

                return new AgentConfigLogResult
                {
                    Success = true,
                    Total = result.Rows.Count,
                    Data = models
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentLog.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new AgentConfigLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets a list of windows event logs for an agent
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="agentLog">Filter options for grabbing the logs. Agent guid, start time, etc</param>
        /// <returns>List of event logs</returns>
        public WindowsEventLogResult GetAgentEventLog(AdminSessionInfo userInfo, AgentEventLogSearch agentLog)
        {
            try
            {
                // Builds a table name from "nteventlog" followed by the four-digit year and the
                // two-digit month and day of StartTime. Compared as text, this name is the upper
                // bound for the dated tables searched below.
                var thisMonth = "nteventlog" + agentLog.StartTime.Year + agentLog.StartTime.Month.ToString("00") + agentLog.StartTime.Day.ToString("00");
                var filter = "";
                // The log type and category lists are passed as one parameter per value.
                var listParams = new List<DbParameter>();

                if (agentLog.Search.Length > 0)
                {
                    var searchText = agentLog.Search.ToLower();
                    // A search containing one of the field prefixes is read as "field:value". The
                    // text is lower-cased first, so "Source:Disk" becomes "source:disk", and
                    // @search later matches "%disk%" on nt.source only.
                    if (searchText.Contains("eventid:") || searchText.Contains("username:") ||
                        searchText.Contains("message:") || searchText.Contains("source:") ||
                        searchText.Contains("category:"))
                    {
                        var searchArray = searchText.Split(':');
                        var searchFields = new[] { "eventid", "username", "message", "source", "category" };

                        // The column name enters the SQL only after it matches one of the five
                        // fixed names. A search with a second colon or with leading text, such as
                        // "a:b:c" or "x source:disk", fails this check and adds no condition at
                        // all, so the search then filters nothing.
                        if (searchArray.Length == 2 && searchFields.Contains(searchArray[0]))
                        {
                            filter += " AND nt." + searchArray[0] + " like @search ";
                            // Replacing Search here matters because @search is created later, so
                            // it carries only the value part.
                            agentLog.Search = searchArray[1];
                        }
                    }
                    else
                    {
                        // Free text without a prefix searches the message, event id and category
                        // together through one shared @search parameter.
                        filter += " AND (nt.message like @search OR nt.eventid like @search OR nt.category like @search) ";
                    }
                }

                if (agentLog.EventLogType.Length > 0)
                {
                    // EventLogType must not be null. For "1,4", the filter becomes "nt.logtype in
                    // (@logType0,@logType1)" plus two Int32 parameters holding "1" and "4". The
                    // values are converted when the query runs, so a non-numeric entry makes the
                    // query fail and the catch returns failure.
                    var logTypes = agentLog.EventLogType.Split(',');
                    filter += " AND nt.logtype in (" + string.Join(",", logTypes.Select((t, i) => "@logType" + i)) + ") ";
                    listParams.AddRange(logTypes.Select((t, i) => ADOGateway.CreateParameter("@logType" + i, DbType.Int32, t)));
                }
                if (agentLog.EventLogCategory.Length > 0)
                {
                    // Same scheme as the log types. The @eventType prefix keeps these parameter
                    // names apart from @logType when both lists are given.
                    var eventTypes = agentLog.EventLogCategory.Split(',');
                    filter += " AND nt.eventtype in (" + string.Join(",", eventTypes.Select((t, i) => "@eventType" + i)) + ") ";
                    listParams.AddRange(eventTypes.Select((t, i) => ADOGateway.CreateParameter("@eventType" + i, DbType.Int32, t)));
                }

                // Selects the seven highest table names that sort at or below the built name,
                // highest first. If a table exists for each of the last ten days, this picks the
                // bound day and the six before it. The bound is formatted straight into the text
                // because it is built only from digits and a fixed prefix.
                var sql = string.Format(@"SELECT TOP 7 name FROM sys.tables WHERE name <= '{0}' ORDER BY name DESC", thisMonth);

                var result = ADOGateway.FillDataTable(sql);

                var tables = result.Rows.Cast<DataRow>().Select(row => row["name"].ToString()).ToArray();

                sql = "";
                // Builds one SELECT per table found and joins them with UNION. Every branch reuses
                // the same filter text and parameter names, since the whole statement shares one
                // parameter set. UNION also removes identical events that appear in two tables. If
                // no table was found, sql stays empty and only the ORDER BY is sent, which fails
                // and ends in the catch.
                foreach (var table in tables)
                {
                    if (sql.Length > 0)
                    {
                        sql += string.Format(@" UNION
                                                SELECT DATEADD(mi, @tzMinOffset, nt.eventTime) AS eventTime, nt.message, nt.username,
                                                nt.category, nt.source, nt.eventtype, nt.eventid, nt.logtype, et.displayname as logtypename
                                                FROM {0} as nt
                                                JOIN eventlogtype et on et.eventlogtypeid = nt.logtype
                                                WHERE agentGuid=@agentGuid and nt.eventtime <= @startTime {1} ", table, filter);
                    }
                    else
                    {
                        sql = string.Format(@" SELECT DATEADD(mi, @tzMinOffset, nt.eventTime) AS eventTime, nt.message, nt.username, 
                            nt.category, nt.source, nt.eventtype, nt.eventid, nt.logtype, et.displayname as logtypename
                            FROM {0} as nt
                            JOIN eventlogtype et on et.eventlogtypeid = nt.logtype
                            WHERE agentGuid=@agentGuid and nt.eventtime <= @startTime {1} ", table, filter);
                    }
                }
                // This ORDER BY follows the last branch, so it sorts the combined union by the
                // shifted eventTime alias.
                sql += " ORDER BY eventTime desc;";

                // @search is built only now, after the prefix parsing above, so for "field:value"
                // searches it holds just the value wrapped in %.
                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, agentLog.StartTime)
                };

                // The fixed parameters come first, followed by the per-value log type and category
                // parameters collected in listParams.
                result = ADOGateway.FillDataTable(sql, param.Concat(listParams).ToArray());

                // Pages in memory like the other log methods. Total counts every row from all
                // unioned tables.
                var models = result.Rows.Cast<DataRow>().Select(row => new WindowsEventLog
                {
                    Category = row["category"].ToString(),
                    EventId = row["eventid"].ToString(),
                    Message = row["message"].ToString(),
                    LogType = Convert.ToInt32(row["logtype"]),
                    LogTypeName = row["logtypename"].ToString(),
                    EventType = Convert.ToInt32(row["eventtype"]),
                    Source = row["source"].ToString(),
                    UserName = row["username"].ToString(),
                    EventTime = Utility.ToUnixTime(DateTime.Parse(row["eventtime"].ToString()))
                }).Skip(((agentLog.Page-1)*agentLog.PageSize)).Take(agentLog.PageSize).ToList();
                return new WindowsEventLogResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentLog.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new WindowsEventLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets a list of logs for a specific agent
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="agentLog">Filter options for grabbing the logs. Agent guid, start time, etc</param>
        /// <returns>List of agent logs</returns>
        public AgentLogResult GetAgentLog(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                // Chooses tables the same way as GetAgentEventLog, with "errorlog" as the name
                // prefix and the same seven-table limit.
                var thisMonth = "errorlog" + agentLog.StartTime.Year + agentLog.StartTime.Month.ToString("00") + agentLog.StartTime.Day.ToString("00");
                var filter = "";

                // Search must not be null; the condition is added only for non-empty text and is
                // repeated in every UNION branch.
                if (agentLog.Search.Length > 0)
                {
                    filter += " AND description like @search";
                }
                var sql = string.Format(@"SELECT TOP 7 name FROM sys.tables WHERE name <= '{0}' ORDER BY name DESC", thisMonth);

                var result = ADOGateway.FillDataTable(sql);

                var tables = result.Rows.Cast<DataRow>().Select(row => row["name"].ToString()).ToArray();

                sql = "";
                foreach (var table in tables)
                {
                    if (sql.Length > 0)
                    {
                        sql += string.Format(@"
                            UNION
                            SELECT DATEADD(mi, @tzMinOffset, eventTime) AS eventTime, description
                            FROM {0}
                            WHERE agentGuid=@agentGuid and eventTime <= @startTime {1}
                        ", table, filter);
                    }
                    else
                    {
                        sql = string.Format(@"
                            SELECT eventTime, description
                            FROM (
                                SELECT DATEADD(mi, @tzMinOffset, eventTime) AS eventTime, description
                                FROM {0}
                                WHERE agentGuid=@agentGuid and eventTime <= @startTime {1}
                            ", table, filter);
                    }
                }
                // With no matching table, the text begins with ") agentlog", the query fails, and
                // the catch returns Success false.
                sql += ") agentlog ORDER BY eventTime desc;";

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, agentLog.StartTime)
                };

                result = ADOGateway.FillDataTable(sql, param);

                // The 1-based page is cut in memory from the full sorted union, so large spans
                // still load every row first.
                var models = result.Rows.Cast<DataRow>().Select(row => new AgentLog
                {
                    Info = row["description"].ToString(),
                    EventTime = Utility.ToUnixTime(DateTime.Parse((row["eventtime"]).ToString())),
                }).Skip(((agentLog.Page - 1) * agentLog.PageSize)).Take(agentLog.PageSize).ToList();

                return new AgentLogResult
                {
                    Total = result.Rows.Count,
                    Data = models,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentLog.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new AgentLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets a list of remote control logs made onto an agent. Past RC sessions
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="logSearch">Filter options for grabbing the logs. Agent guid, start time, etc</param>
        /// <returns>List of remote control logs</returns>
        public LegacyRemoteControlLogResult GetAgentLegacyRemoteControlLog(AdminSessionInfo userInfo, AgentLogSearch logSearch)
        {
            try
            {
                var filter = "";

                // Search must not be null; non-empty text is matched anywhere in the description.
                if (logSearch.Search.Length > 0)
                {
                    filter += " AND description like @search";
                }

                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, logSearch.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + logSearch.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, logSearch.StartTime)
                };

                // duration is in milliseconds and eventTime is the session end; startTime is
                // eventTime minus duration/1000 seconds, with integer division. A duration of
                // 90500 gives a start 90 seconds earlier and the text "00:01:30" through style
                // 108. Style 108 shows only the time of day, so a 25-hour session reads
                // "01:00:00". A zero duration yields a NULL startTime.
                var sql = string.Format(@"SELECT eventTime, -- end time
                    startTime = case
                        when duration = 0 then null
                        else DATEADD(s, -duration/1000, eventTime)
                    end,
                    duration,
                    CONVERT(varchar, DATEADD(s, duration/1000, 0), 108) as durration_HH_MM_SS,
                    description,
                    type,
                    adminName
                FROM rcLog
                WHERE agentGuid=@agentGuid
                AND eventTime <= @startTime {0}
                ORDER BY eventTime DESC", filter);

                var result = ADOGateway.FillDataTable(sql, param);

                // A NULL startTime maps to 0 instead of a Unix time. Duration and Type are
                // converted directly, so a NULL in either throws and sends the call to the catch.
                var models = result.Rows.Cast<DataRow>().Select(row => new LegacyRemoteControlLog
                {
                    EventTime = Utility.ToUnixTime(DateTime.Parse(row["eventtime"].ToString())),
                    Duration = Convert.ToInt32(row["duration"]),
                    StartTime = row["startTime"] == DBNull.Value ? 0 : Utility.ToUnixTime(DateTime.Parse(row["startTime"].ToString())),
                    FormattedDuration = row["durration_HH_MM_SS"].ToString(),
                    Info = row["description"].ToString(),
                    Type = Convert.ToInt32(row["type"]),
                    AdminName = row["adminName"].ToString()
                }).Skip(((logSearch.Page - 1) * logSearch.PageSize)).Take(logSearch.PageSize).ToList();

                return new LegacyRemoteControlLogResult
                {
                    Success = true,
                    Total = result.Rows.Count,
                    Data = models
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{logSearch.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new LegacyRemoteControlLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }

        /// <summary>
        /// Gets a list of remote control logs made onto an agent. Past RC sessions
        /// </summary>
        /// <param name="userInfo">admin session information</param>
        /// <param name="logSearch">Filter options for grabbing the logs. Agent guid, start time, etc</param>
        /// <returns>List of remote control logs</returns>
        public RemoteControlLogResult GetAgentRemoteControlLog(AdminSessionInfo userInfo, AgentLogSearch logSearch)
        {
            try
            {
                var filter = "";

                if (logSearch.Search.Length > 0)
                {
                    // The search covers the session type, status and admin name, each as a
                    // contains match through the shared @search pattern.
                    filter += " AND (sessiontype like @search OR status like @search OR adminname like @search)";
                }

                var param = new DbParameter[] 
                {
                    ADOGateway.CreateParameter("@agentGuid",DbType.Decimal, logSearch.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset",DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + logSearch.Search + "%"),
                    ADOGateway.CreateParameter("@startTime",DbType.DateTime, logSearch.StartTime)
                };

                // The search filter and the start-time limit are both ANDed, so their order in the
                // text does not matter. Rows are filtered and sorted on startTime, newest first.
                // Unlike the legacy query, no timezone shift is applied to the selected times.
                var sql = string.Format(@"select LastLoggedOnUser
                                ,startTime
                                ,adminName
                                ,lastActiveTime
                                ,sessionType
                                ,status
                                ,duration
                            FROM [PridavexRemoteControl].[vRemoteControlLog]
                                WHERE agentGuid=@agentGuid {0}
                                AND starttime <= @startTime
                            ORDER BY startTime DESC", filter);

                var result = ADOGateway.FillDataTable(sql, param);

                // Both times are parsed from their string form. A NULL in either gives an empty
                // string, DateTime.Parse throws, and the whole call returns a failure result.
                // Duration is passed through as text.
                var models = result.Rows.Cast<DataRow>().Select(row => new RemoteControlLog
                {
                    StartTime = Utility.ToUnixTime(DateTime.Parse(row["startTime"].ToString())),
                    LastActiveTime = Utility.ToUnixTime(DateTime.Parse(row["lastActiveTime"].ToString())),
                    Type = row["sessionType"].ToString(),
                    Status = row["status"].ToString(),
                    AdminName = row["adminName"].ToString(),
                    Duration = row["duration"].ToString(),
                    LastLoggedOnUser = row["lastLoggedOnUser"].ToString(),
                }).Skip(((logSearch.Page - 1) * logSearch.PageSize)).Take(logSearch.PageSize).ToList();

                return new RemoteControlLogResult
                {
                    Success = true,
                    Data = models,
                    Total = result.Rows.Count
                };
            }
            catch (Exception ex)
            {
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{logSearch.AgentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new RemoteControlLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logMessage
                };
            }
        }


        /// <summary>
        /// Gets user profile directories and additions directories
        /// </summary>
        /// <param name="agentGuid">The Agent's GUID who's directories are going to be retrieved</param>
        /// <param name="relativePath">The relative path</param>
        /// <returns></returns>
        public UserProfileDirectoryResult GetUserProfileDirContents(string agentGuid, string relativePath)
        {
            try
            {
                var contents = new List<UserProfileFileSystemObject>();
                var dirContentsResult = new UserProfileDirectoryResult {Success = false, RelativePath = relativePath};

                // A null relativePath skips everything and returns the initial result with Success
                // false and no Contents.
                if (relativePath != null)
                {
                    // Only paths containing "docs" or "getfiles" somewhere, in any case, are
                    // served. "Docs\\Reports" passes, while "images" returns Success false.
                    if(relativePath.ToLowerInvariant().Contains("docs") || relativePath.ToLowerInvariant().Contains("getfiles"))
                    {
                        // The pieces are joined with backslashes; IsInFolder converts them to the
                        // platform separator before comparing.
                        var agentUserProfileFolder = $"{PridavexHelper.GetUserProfilesPath()}\\{agentGuid}\\{relativePath}";
                        // The resolved folder must stay below the agent's own folder. A
                        // relativePath such as "docs\\..\\..\\other" resolves above it, so the
                        // unsuccessful result is returned before any directory is read or created.
                        if (!IsInFolder(agentUserProfileFolder, $"{PridavexHelper.GetUserProfilesPath()}\\{agentGuid}"))
                        {
                            return dirContentsResult;
                        }
                        dirContentsResult.UserProfilesPhysicalPath = agentUserProfileFolder;

                        // A missing folder is created and reported as success with an empty list,
                        // so the first listing of a new path also creates it on disk.
                        if (Directory.Exists(agentUserProfileFolder))
                        {
                            // Folders are added before files, each group in the order the file
                            // system returns it.
                            contents.AddRange(Directory.GetDirectories(agentUserProfileFolder).Select(entry => GetFileSystemInfoAttributes(new DirectoryInfo(entry))));
                            contents.AddRange(Directory.GetFiles(agentUserProfileFolder).Select(entry => GetFileSystemInfoAttributes(new FileInfo(entry))));
                        }
                        else
                        {
                            //create the directory if it doesn't already exist
                            Directory.CreateDirectory(agentUserProfileFolder);
                        }

                        dirContentsResult.Success = true;
                        dirContentsResult.Contents = contents;
                    }
                }

                return dirContentsResult;
            }
            catch (Exception ex)
            {
                // Failures such as an invalid character in the path or denied access are logged.
                // The returned result carries no RelativePath, unlike the early return above.
                var logMessage = $"{MethodBase.GetCurrentMethod().Name} - Failure.  Agent:[{agentGuid}]; Error:[{ex.Message}]";
                Logger.Error(logMessage);
                return new UserProfileDirectoryResult {Success = false, LogMessage = logMessage};
            }
        }

        /// <summary>
        /// Folder entries carry only a name; size and upload time stay at their defaults.
        /// </summary>
        private UserProfileFileSystemObject GetFileSystemInfoAttributes(DirectoryInfo directoryInfo)
        {
            return new UserProfileFileSystemObject
            {
                Name = directoryInfo.Name,
                IsFolder = true
            };
        }

        /// <summary>
        /// Size is the file length in bytes. LastUpload is the file's creation time, formatted by
        /// the DateTimeToDisplayStr extension.
        /// </summary>
        private UserProfileFileSystemObject GetFileSystemInfoAttributes(FileInfo fileInfo)
        {
            return new UserProfileFileSystemObject
            {
                Name = fileInfo.Name,
                Size = fileInfo.Length,
                LastUpload = fileInfo.CreationTime.DateTimeToDisplayStr(),
                IsFolder = false
            };
        }

        [HttpPost]
        public ResultInfo DeleteUserProfileItem(string agentGuid, string relativePath, string itemToDelete)
        {
            // Starts as a failure; only a completed delete sets Success to true. No "docs" or
            // "getfiles" check applies here; IsInFolder against the agent root is the only path
            // rule.
            var resultInfo = new ResultInfo { Success = false };
            
            var agentUserProfileFolder = $"{PridavexHelper.GetUserProfilesPath()}\\{agentGuid}\\{relativePath}";
            var itemToDeletePhysicalPath = $"{agentUserProfileFolder}\\{itemToDelete}";

            // Both checks must pass: the containing folder must exist, and the resolved target
            // must lie below the agent root. An itemToDelete such as "..\\..\\x" that leaves the
            // agent folder gets "Could not delete".
            if (Directory.Exists(agentUserProfileFolder) && IsInFolder(itemToDeletePhysicalPath, $"{PridavexHelper.GetUserProfilesPath()}\\{agentGuid}"))
            {
                // Any dot in the name, not only an extension, routes to the file branch. A folder
                // named "v1.2" is looked up as a file, File.Exists returns false, and the call
                // reports "Could not delete".
                if (itemToDelete.IndexOf(".", StringComparison.Ordinal) >= 0)
                {
                    if (File.Exists(itemToDeletePhysicalPath))
                    {
                        try
                        {
                            File.Delete(itemToDeletePhysicalPath);
                            resultInfo.Success = true;
                            resultInfo.LogMessage = string.Format("File deleted: {0}", itemToDeletePhysicalPath);
                        }
                        catch (Exception ex)
                        {
                            // Errors are caught inside each branch and returned with the message
                            // and stack trace; Success stays false.
                            resultInfo.LogMessage = string.Format("Failed to delete item [{0}]. Error details: {1}.  Stack Trace: {2}", itemToDeletePhysicalPath, ex.Message, ex.StackTrace);
                        }
                    }
                    else
                    {
                        resultInfo.LogMessage = string.Format("Could not delete item [{0}]", itemToDeletePhysicalPath);
                    }
                }
                else
                {
                    if (Directory.Exists(itemToDeletePhysicalPath))
                    {
                        try
                        {
                            // Uses the recursive helper. If it fails midway, whatever it had not
                            // yet deleted stays on disk, and the exception lands in the catch
                            // below.
                            DeleteDirectory(itemToDeletePhysicalPath);
                            resultInfo.Success = true;
                            resultInfo.LogMessage = string.Format("Dir deleted: {0}", itemToDeletePhysicalPath);
                        }
                        catch (Exception ex)
                        {
                            resultInfo.LogMessage = string.Format("Failed to delete item [{0}]. Error details: {1}. Stack Trace: {2}", itemToDeletePhysicalPath, ex.Message, ex.StackTrace);
                        }
                    }
                    else
                    {
                        resultInfo.LogMessage = string.Format("Could not delete item [{0}]", itemToDeletePhysicalPath);
                    }
                }
            }
            else
            {
                resultInfo.LogMessage = string.Format("Could not delete item [{0}]", itemToDeletePhysicalPath);
            }
            return resultInfo;
        }

        /// <summary>
        /// True when path, with its "." and ".." segments resolved, lies below folder.
        /// </summary>
        private static bool IsInFolder(string path, string folder)
        {
            // Appends exactly one trailing separator to the root, so a sibling whose name starts
            // with the same text does not match. With root ".../profiles/123", the path
            // ".../profiles/1234/a" fails because the prefix checked is ".../profiles/123/".
            var root = Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case. A path that resolves to the folder itself, with no
            // trailing separator, does not start with the root and returns false.
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Deletes depth first: files in this folder, then each subfolder recursively, then the
        /// folder itself. By then the folder is empty, so the non-recursive Directory.Delete
        /// succeeds.
        /// </summary>
        private static void DeleteDirectory(string targetDir)
        {
            string[] files = Directory.GetFiles(targetDir);
            string[] dirs = Directory.GetDirectories(targetDir);

            foreach (string file in files)
            {
                // Resetting attributes to Normal clears read-only, which would otherwise make
                // File.Delete throw UnauthorizedAccessException.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // Any exception here, or from a nested call, propagates to DeleteUserProfileItem's
            // catch.
            Directory.Delete(targetDir, false);
        }
    }
}
