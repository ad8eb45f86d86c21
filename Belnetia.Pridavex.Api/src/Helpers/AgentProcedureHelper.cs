/*
 * Runs SQL through ADOGateway to queue, schedule, list and delete agent procedures, and hands the
 * actual run and schedule requests to ScriptDbHelper. For one script on one agent, the normal run
 * and schedule paths first count scriptassignment rows and only queue when none exist, while the
 * high-priority paths go straight to ScriptDbHelper. The list methods each run one query, map
 * every DataRow into a model, and wrap the list with a Total count; the history and log lists
 * count first and then page in memory. The class keeps no state beyond a shared static logger, so
 * its methods can be called in any order. Most methods catch exceptions and report them in the
 * result object, but GetPendingProceduresData, GetAdminsRunNowScripts and both
 * DeleteAgentProcedureIfExists overloads have no catch and let exceptions reach the caller.
 */
using System;
using NLog;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;
using Pridavex.Commons.DynamicScript;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Data access for agent procedures on managed machines: run or schedule a script, list a
    /// folder's scripts with their status, list pending and past runs, delete a script, and build
    /// an admin's quick-run list. Most methods catch failures and return them in the result object
    /// instead of throwing.
    /// </summary>
    public class AgentProcedureHelper
    {
        /// <summary>
        /// One logger shared by all instances; it is the only field, so an instance carries nothing
        /// from one call to the next.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #region Agent Procedures
        /// <summary>
        /// Queues the script to run at once on one agent unless a row for that pair already exists.
        /// Success is true on both the queued path and the already-queued path, so a caller tells
        /// them apart only by whether LogMessage was set. A failure in the count or in the queue
        /// call returns Success false with the exception message.
        /// </summary>
        public ResultInfo RunAgentProcedureNow(int scriptId, string agentGuid, AdminSessionInfo userInfo)
        {
            try
            {
                // The agent guid goes in as a DbType.Decimal parameter while the method receives
                // it as a string.
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId)
                };
                // An existing scriptassignment row for this script and agent counts as already
                // queued. Nothing more is queued, and the call still reports success, with a
                // message saying so.
                string sql = "select count(*) from scriptassignment where scriptId=@scriptId and agentguid=@agentguid;";
                // Only a count of zero leads to ExecuteScriptNow; a count of 1 or more takes the
                // already-scheduled return.
                int count = ADOGateway.ExecuteScalarInt(sql, paramItems);
                if(count == 0)
                {
                    // ScriptDbHelper does the queueing and is given the session's admin name;
                    // anything it throws is caught below and turned into a failed result.
                    ScriptDbHelper.ExecuteScriptNow(scriptId, agentGuid, 0, userInfo.AdminName);
                }
                else
                {
                    return new ResultInfo { Success = true, LogMessage = "Script already scheduled" };
                }
                return new ResultInfo { Success = true };
            }
            catch (Exception exc)
            {
                // Only the message is logged, not the stack trace, and the same message is handed
                // back to the caller in LogMessage.
                Logger.Error("RunAgentProcedureNow - Failure.  Error:[{0}]", exc.Message);
                return new ResultInfo { Success = false, LogMessage = exc.Message };
            }

        }
        
        /// <summary>
        /// Works like RunAgentProcedureNow, but queues for execTime through
        /// ScriptDbHelper.ScheduleScript and makes its existence check through
        /// IsAgentProcedureScheduled, which handles its own errors.
        /// </summary>
        public ResultInfo ScheduleAgentProcedure(int scriptId, string agentGuid, AdminSessionInfo userInfo, DateTime execTime)
        {
            try
            {
                // If the check fails it answers "not scheduled", so a failed check lets the
                // schedule call go ahead.
                if (!IsAgentProcedureScheduled(scriptId, agentGuid))
                {
                    // execTime reaches ScriptDbHelper unchanged; this method does no conversion to
                    // or from the admin's time zone.
                    ScriptDbHelper.ScheduleScript(execTime, scriptId, agentGuid, 0, userInfo.AdminName);
                }
                else
                {
                    return new ResultInfo { Success = true, LogMessage = "Agent procedure already schedule for this machine." };
                }

                return new ResultInfo { Success = true };
            }
            catch (Exception exc)
            {
                Logger.Error("ScheduleAgentProcedure - Failure.  Error:[{0}]", exc.Message);
                // Failures of ScheduleScript land here as Success false; failures of the existence
                // check do not, since that check has already caught them.
                return new ResultInfo { Success = false, LogMessage = exc.Message };
            }
        }

        /// <summary>
        /// Answers whether any scriptassignment row exists for this script and agent, using the
        /// same count query as RunAgentProcedureNow. An exception from building the parameters or
        /// from the query is logged, and the method then returns false.
        /// </summary>
        private bool IsAgentProcedureScheduled(int scriptId, string agentGuid)
        {
            try
            {
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId)
                };
                string sql = "select count(*) from scriptassignment where scriptId=@scriptId and agentGuid=@agentGuid";
                int count = ADOGateway.ExecuteScalarInt(sql, paramItems);
                // One or more rows means scheduled; zero means not.
                return count > 0;
            }
            catch (Exception exc)
            {
                // GetCurrentMethod supplies this method's name for the log entry.
                Logger.Error("{0} - Failure.  Error:[{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                return false; //assume not scheduled
            }
        }

        /// <summary>
        /// Every call reaches ScriptDbHelper.ExecuteHighPriorityScriptNow, so two calls in a row
        /// hand it two requests. The result is Success true unless that call throws.
        /// </summary>
        public ResultInfo ExecuteHighPriorityAgentProcedureNow(int scriptId, string agentGuid, AdminSessionInfo userInfo)
        {
            try
            {
                // High-priority runs skip the already-scheduled check that the normal run and
                // schedule paths make.
                ScriptDbHelper.ExecuteHighPriorityScriptNow(scriptId, agentGuid, 0, userInfo.AdminName);
                return new ResultInfo { Success = true };
            }
            catch(Exception exc)
            {
                Logger.Error("ExecuteHighProirityAgentProcedureNow - Failure.  Error:[{0}]", exc.Message);
                return new ResultInfo { Success = false, LogMessage = exc.Message };
            }
        }

        /// <summary>
        /// Scheduled counterpart of ExecuteHighPriorityAgentProcedureNow: it passes execTime to
        /// ScriptDbHelper.ScheduleHighPriorityScriptNow without the existence check that
        /// ScheduleAgentProcedure makes.
        /// </summary>
        public ResultInfo ScheduleHighPriorityAgentProcedure(int scriptId, string agentGuid, AdminSessionInfo userInfo, DateTime execTime)
        {
            try
            {
                ScriptDbHelper.ScheduleHighPriorityScriptNow(execTime, scriptId, agentGuid, 0, userInfo.AdminName);
                return new ResultInfo { Success = true };
            }
            catch(Exception exc)
            {
                Logger.Error("ExecuteHighProirityAgentProcedureNow - Failure.  Error:[{0}]", exc.Message);
                return new ResultInfo { Success = false, LogMessage = exc.Message };
            }
        }

        /// <summary>
        /// Returns an empty string on failure, and callers cannot tell that apart from an empty
        /// recurrence.
        /// </summary>
        public string GetScriptSchedulerRecurrenceValue(decimal agentGuid, int scriptId, int adminId)
        {
            try
            {
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId)
                };
                // Reads only the recurrenceLstr column of the scheduled-script info function for
                // this script, agent and admin, and returns whatever ExecuteScalarString gives
                // back.
                string sql = "SELECT recurrenceLstr FROM fn_GetScheduledScriptLocalizedInfo(@scriptId, @agentGuid, @adminId)";
                return ADOGateway.ExecuteScalarString(sql, paramItems);
            }
            catch(Exception ex)
            {
                Logger.Error("GetScriptSchedulerRecurrenceArray - Failure.  Error:[{0}]", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Same lookup as GetScriptSchedulerRecurrenceValue, but against the scheduled-task info
        /// function; on failure it also logs and returns an empty string.
        /// </summary>
        public string GetTaskSchedulerRecurrenceValue(decimal agentGuid, int scriptId, int adminId)
        {
            try
            {
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId)
                };
                string sql = "SELECT recurrenceLstr FROM fn_GetScheduledTaskLocalizedInfo(@scriptId, @agentGuid, @adminId)";
                return ADOGateway.ExecuteScalarString(sql, paramItems);
            }
            catch(Exception ex)
            {
                Logger.Error("GetTaskSchedulerRecurrenceValue - Failure.  Error:[{0}]", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Lists the scripts under one folder in the admin's partition as name and id pairs. Total
        /// is the row count of the whole, unpaged result.
        /// </summary>
        public AgentProcedureResult GetAgentProcedureListByFolder(AdminSessionInfo userInfo, string folderName)
        {
            // Declared outside the try so the catch can report the query text; if the failure
            // happens before the assignment, ExecSql shows an empty query.
            string sql = "";
            try
            {
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@folderName", DbType.String, folderName)
                };

                // Takes only the direct children of the folder node whose ref matches, in the
                // admin's partition. Scripts in nested subfolders are not included.
                sql = @"select scriptName, scriptId from scriptIdTab 
                        where scriptId in (select treeNodeObjectFK from tree.treeNode 
                        where parentId in (select id from tree.treeNode where ref=@folderName 
                        and treePresFK=3 and partitionId=@partitionId)
                        and treeNodeTypeFK=15101)";

                // FillDataTable reads the whole result into memory before any row is mapped.
                var dt = ADOGateway.FillDataTable(sql, paramItems);

                // scriptId is read through its string form, so a NULL id would become an empty
                // string, make Convert.ToInt32 throw, and end in the catch below.
                IList<AgentProcedure> rows = dt.Rows.Cast<DataRow>().Select(row => new AgentProcedure
                {
                    Name = row["scriptName"].ToString(),
                    ScriptId = Convert.ToInt32(row["scriptId"].ToString())
                }).ToList();

                // Total always equals the number of items in Data, since nothing is paged.
                return new AgentProcedureResult
                {
                    Total = dt.Rows.Count,
                    Data = rows
                };
            }
            catch (Exception ex)
            {
                // On failure the result carries the query text and stack trace, and Total and Data
                // are left unset.
                return new AgentProcedureResult
                {
                    UserMessage = string.Format("Error trying to retrieve the agent procedure folder for adminId[{0}]: folderName[{1}]", userInfo.AdminId, folderName),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", sql)
                };
            }
        }

        /// <summary>
        /// Lists the same folder scripts as GetAgentProcedureListByFolder, plus, for one agent, the
        /// next run time from the event status view and the last run's time, status and acting
        /// admin. The left joins keep scripts that have never run or have nothing scheduled; their
        /// times come back NULL. A non-numeric agentGuid makes Convert.ToDecimal throw inside the
        /// try, so it ends up as a failed result carrying the messages.
        /// </summary>
        public AdminRunNowProcAgentStatusResult GetAgentProcedureListByFolderStatus(AdminSessionInfo userInfo, string folderName, string agentGuid)
        {
            string sql = "";
            try
            {
                // DataHelper turns the DateTime columns into tick counts for the result.
                DataHelper dh = new DataHelper();
                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@folderName", DbType.String, folderName),
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(agentGuid))
                };

                // ISNULL turns a missing status or admin into an empty string. The two time
                // columns stay nullable and are checked for DBNull when each row is mapped.
                sql = @"select sc.scriptName, 
                            sc.scriptId,
                            hs.nextRunTime,
                            st.lastExecTime,
                            ISNULL(st.lastExecStatus, '') as lastExecStatus,
                            ISNULL(st.actionAdmin, '') as actionAdmin  FROM scriptIdTab sc
                            LEFT OUTER JOIN Hermes.vScriptEventStatus hs on hs.scriptId=sc.scriptId and hs.agentGuid=@agentGuid
                            LEFT OUTER JOIN scriptStatus st on st.scriptId=sc.scriptId and st.agentGuid=@agentGuid
                            where sc.scriptId in (select treeNodeObjectFK from tree.treeNode 
                            where parentId in (select id from tree.treeNode where ref=@folderName 
                            and treePresFK=3 and partitionId=@partitionId)
                            and treeNodeTypeFK=15101)";
                var dt = ADOGateway.FillDataTable(sql, paramItems);

                // A DBNull time maps to 0 and any real time goes through GetDateTimeTicks, so 0 in
                // LastExecTime or NextExecTime means no run is recorded or none is scheduled.
                IList<AdminRunNowProcAgentStatus> rows = dt.Rows.Cast<DataRow>().Select(row => new AdminRunNowProcAgentStatus
                {
                    Name = row["scriptName"].ToString(),
                    ScriptId = Convert.ToInt32(row["scriptId"].ToString()),
                    LastExecTime = row["lastExecTime"] == DBNull.Value ? 0 : dh.GetDateTimeTicks(Convert.ToDateTime(row["lastExecTime"])),
                    LastExecStatus = row["lastExecStatus"].ToString(),
                    NextExecTime = row["nextRunTime"] == DBNull.Value ? 0 : dh.GetDateTimeTicks(Convert.ToDateTime(row["nextRunTime"])),
                    ActionAdmin = row["actionAdmin"].ToString()
                }).ToList();

                return new AdminRunNowProcAgentStatusResult
                {
                    Total = dt.Rows.Count,
                    Data = rows
                };
            }
            catch (Exception ex)
            {
                // As in the folder list, Total and Data are left unset, and the messages carry the
                // admin id, folder name, error, stack and query.
                return new AdminRunNowProcAgentStatusResult
                {
                    UserMessage = string.Format("Error trying to retrieve the agent procedure folder for adminId[{0}]: folderName[{1}]", userInfo.AdminId, folderName),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", sql)
                };
            }
        }

        /// <summary>
        /// Looks up the id by exact script name and then calls the id overload. If the lookup
        /// yields 0 or less, that overload deletes nothing. Neither overload catches, so errors
        /// from either step reach the caller.
        /// </summary>
        public void DeleteAgentProcedureIfExists(string name)
        {
            var paramItems = new DbParameter[]
            {
                ADOGateway.CreateParameter("@name", DbType.String, name)
            };
            int scriptId = ADOGateway.ExecuteScalarInt("select scriptId from scriptIdTab where scriptName=@name", paramItems);

            DeleteAgentProcedureIfExists(scriptId);
        }

        /// <summary>
        /// Each delete is a separate ExecuteNonQuery call; if one throws, the deletes after it do
        /// not run and the exception goes to the caller.
        /// </summary>
        public void DeleteAgentProcedureIfExists(int scriptId)
        {
            // Only a positive id deletes anything. Rows in scriptThenElse and scriptIf go first,
            // so no rows are left pointing at an id that has been removed from scriptIdTab.
            if (scriptId > 0) 
            {
                ADOGateway.ExecuteNonQuery(string.Format("delete from scriptThenElse where scriptId = {0}", scriptId));
                ADOGateway.ExecuteNonQuery(string.Format("delete from scriptIf where scriptId = {0}", scriptId));
                ADOGateway.ExecuteNonQuery(string.Format("delete from scriptIdTab where scriptId = {0}", scriptId));
            }

        }
        #endregion

        /// <summary>
        /// Builds the pending list for one agent from legacy scheduled assignments, run-now
        /// assignments, scripts with a scheduler entry, and scheduler tasks that have no script id,
        /// all merged into one list ordered by time, latest first. A scheduler script is left out
        /// when a legacy assignment with schedType 0 exists for the same script and agent, so that
        /// script shows only once.
        /// </summary>
        public AgentProcPendingResult GetPendingProceduresData(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            var searchClause = "";
            // An empty search adds no clause. @search is still passed and simply goes unused. A
            // null Search throws here, before any query runs, and this method has no catch.
            if (agentLog.Search.Length > 0)
            {
                searchClause += " AND i.scriptname like @search";
            }

            // @search wraps the text in % on both sides, so "back" matches any name containing it,
            // such as "Nightly backup"; any % or _ the user types keeps its LIKE meaning.
            var paramItems = new DbParameter[]
            {
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentLog.AgentGuid),
                ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                ADOGateway.CreateParameter("@tzMinOffset", DbType.Int32, userInfo.TimeZoneOffset),
                ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%")
            };

            // All four branches must keep the same columns in the same order, because UNION
            // matches them by position. Adding a column to one branch means adding it to all four.
            // Placeholder {0} takes the search clause on i.scriptname for the first three
            // branches. {1} takes the same clause on a.scheduleditemname, because the task branch
            // has no scriptIdTab join. UNION, not UNION ALL, drops rows that are identical.
            string sql = string.Format(@"
                -- Legacy scheduled scripts
                SELECT
                    a.scriptId, i.scriptName, a.execScriptTime,
                    CASE WHEN a.execScriptTime < GETDATE() THEN 1 ELSE 0 END as pastDue,
                    CASE WHEN DATEPART(yyyy, a.execScriptTime) < 2000 THEN dbo.xlate('Now', 0, @adminId)
                        ELSE DATEADD(mi, @tzMinOffset, a.execScriptTime) END as execScriptTime_admin_tz,
                    a.runCount, a.execPeriod, a.schedType,
                    ISNULL(a.runAtTime,0) AS runAtTime, ISNULL(a.monthPeriod,0) AS monthPeriod,
                    a.actionAdmin, 0 AS scheduler,
                    '' as taskRecurrenceLstr,
                    '' as scriptRecurrenceLstr
                FROM scriptAssignment a LEFT OUTER JOIN scriptIdTab i
                  ON a.scriptId=i.scriptId 
                WHERE a.agentGuid = @agentGuid
                  AND a.schedType=0 {0}
                UNION
                -- Run now scripts
                SELECT
                    a.scriptId, i.scriptName, a.execScriptTime,
                    CASE WHEN a.execScriptTime < GETDATE() THEN 1 ELSE 0 END as pastDue,
                    CASE WHEN DATEPART(yyyy, a.execScriptTime) < 2000 THEN dbo.xlate('Now', 0, @adminId)
                        ELSE DATEADD(mi, @tzMinOffset, a.execScriptTime) END as execScriptTime_admin_tz,
                    a.runCount, a.execPeriod, a.schedType, 
                    ISNULL(a.runAtTime,0) AS runAtTime, ISNULL(a.monthPeriod,0) AS monthPeriod, 
                    a.actionAdmin, 0 AS scheduler,
                    dbo.xlate('Run Now', 0, @adminId) as taskRecurrenceLstr,
                    dbo.xlate('Run Now', 0, @adminId) as scriptRecurrenceLstr
                FROM scriptAssignment a LEFT OUTER JOIN scriptIdTab i
                  ON a.scriptId=i.scriptId
                WHERE a.agentGuid = @agentGuid
                  AND a.schedType=2 {0}
                UNION
                -- Scripts scheduled via scheduler
                SELECT 
                    a.scriptId, i.scriptName, a.nextRunTime AS execScriptTime,
                    CASE WHEN a.nextRunTime < GETDATE() THEN 1 ELSE 0 END as pastDue,
                    CASE WHEN DATEPART(yyyy, a.nextRunTime) < 2000 THEN dbo.xlate('Now', 0, @adminId)
                        ELSE DATEADD(mi, @tzMinOffset, a.nextRunTime) END as execScriptTime_admin_tz,
                    1 as runCount, 0 as execPeriod, a.schedType, ISNULL(a.runAtTime,0) AS runAtTime,
                    0 AS monthPeriod, a.actionAdmin, 1 AS scheduler,
                    taskRecurrenceLstr = (SELECT recurrenceLstr FROM fn_GetScheduledTaskLocalizedInfo(i.scriptName, @agentGuid, @adminId)),
                    scriptRecurrenceLstr = (SELECT recurrenceLstr FROM fn_GetScheduledScriptLocalizedInfo(i.scriptId, @agentGuid, @adminId))
                FROM Hermes.vScriptEventStatus a LEFT OUTER JOIN scriptIdTab i
                    ON a.scriptId=i.scriptId LEFT OUTER JOIN scriptAssignment sa ON
                    a.scriptId=sa.scriptId and sa.agentGuid = @agentGuid
                WHERE a.agentGuid = @agentGuid
                  AND a.schedType=1
                  AND a.scriptId NOT IN (
                      SELECT scriptId
                      FROM scriptAssignment
                      WHERE agentGuid = @agentGuid
                      AND schedType = 0)
                  AND a.scriptId IS NOT NULL
                  AND a.nextRunTime IS NOT NULL {0}
                UNION
                -- Tasks (MessageSys Plugins) scheduled via scheduler
                SELECT
                    0 AS scriptId, a.ScheduledItemName AS scriptName, a.nextRunTime AS execScriptTime, 
                    CASE WHEN a.nextRunTime < GETDATE() THEN 1 ELSE 0 END as pastDue,
                    CASE WHEN DATEPART(yyyy, a.nextRunTime) < 2000 THEN dbo.xlate('Now', 0, @adminId)
                        ELSE DATEADD(mi, @tzMinOffset, a.nextRunTime) END as execScriptTime_admin_tz,
                    1 as runCount, 0 as execPeriod, a.schedType, ISNULL(a.runAtTime,0) AS runAtTime,
                    0 AS monthPeriod, a.actionAdmin, 1 AS scheduler,
                    taskRecurrenceLstr = (SELECT recurrenceLstr FROM fn_GetScheduledTaskLocalizedInfo(a.ScheduledItemName, @agentGuid, @adminId)),
                    '' as scriptRecurrenceLstr
                FROM Hermes.vScriptEventStatus a
                WHERE a.agentGuid = @agentGuid
                  AND a.scriptId IS NULL
                  AND a.nextRunTime IS NOT NULL {1}
                ORDER BY execScriptTime DESC", searchClause, searchClause.Replace("i.scriptname", "a.scheduleditemname"));

            // pastDue compares each stored time with the database server's GETDATE before any
            // shift, so it is 1 for every time already passed on the server clock. For the admin's
            // time, a time before the year 2000 is replaced by the translated word Now, and later
            // times are moved by @tzMinOffset minutes; for example, 14:00 with an offset of 120
            // gives 16:00.
            var dt = ADOGateway.FillDataTable(sql, paramItems);

            // Task rows from the fourth branch carry scriptId 0 and the scheduled item name as
            // scriptName, so their ScriptId is "0", while script rows keep their real id.
            var total = dt.Rows.Count;

            // ScheduledExecution is built from the admin-shifted time, while the stored time is
            // also kept as text. This list is not paged, so Total always equals the number of rows
            // returned.
            IList<AgentProcPending> rows = dt.Rows.Cast<DataRow>().Select(row => new AgentProcPending
            {
                ScriptId = row["scriptId"].ToString(),
                Name = row["scriptName"].ToString(),
                AdminName = row["actionAdmin"].ToString(),
                RunCount = Convert.ToInt32(row["runCount"]),
                ExecPeriod = Convert.ToInt32(row["execPeriod"]),
                SchedType = Convert.ToInt32(row["schedType"]),
                RunAtTime = Convert.ToInt32(row["runAtTime"]),
                MonthPeriod = Convert.ToInt32(row["monthPeriod"]),
                ScheduledExecution = Utility.ToUnixTime(Convert.ToDateTime(row["execScriptTime_admin_tz"])),
                RawScheduledExecution = row["execScriptTime"].ToString(),
                PastDue =  Convert.ToBoolean(row["pastDue"]),
                TaskRecurrenceLstr = row["taskRecurrenceLstr"].ToString(),
                ScriptRecurrenceLstr = row["scriptRecurrenceLstr"].ToString()
            }).ToList();

            return new AgentProcPendingResult
            {
                Total = total,
                Data = rows
            };
        }
        /// <summary>
        /// Returns one page of the agent's script-summary log lines, newest first, together with
        /// the number of matching lines before paging. Any failure, including a null Search, is
        /// logged and comes back as Success false with Total 0.
        /// </summary>
        public AgentProcedureHistoryResult GetProcedureHistoryData(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                var searchClause = "";
                // An empty Search adds no clause; @search is still passed and simply goes unused
                // by the query.
                if (agentLog.Search.Length > 0)
                {
                    searchClause += " AND (description like @search or l.scriptname like @search) ";
                }

                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@tzMinOffset", DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime", DbType.DateTime, agentLog.StartTime)
                };

                // History keeps only log rows whose description starts with "Script Summary:" and
                // removes that prefix. The remote-control script names are grouped under a single
                // label. Rows newer than @startTime are left out, so rows written while the user
                // pages through do not move later pages.
                string sql = string.Format(@"
                SELECT l.scriptId,
                    case 
                        when l.scriptName in (
                            'VNCBegin', 'VNCNotify','VNCStart','VNCPing','VNCDirect','VNCSetup','Remote Control'
                            ) then 'Remote Control'
                        when l.scriptName = 'SendMsgScript' then 'Send Message'
                        else l.scriptName
                    end as scriptName,
                    DATEADD(mi, @tzMinOffset, eventTime) AS eventTime,
                    eventTime as rawEventTime,
                    REPLACE(ISNULL(description, ''), 'Script Summary: ','') AS description,
                    ISNULL(actionAdmin, '') AS actionAdmin,
                    ISNULL(scriptDescription, '') AS scriptDescription
                FROM
                    scriptLog l WITH(NOLOCK) join scriptIf f WITH(NOLOCK)
                    on l.scriptId = f.scriptId
                WHERE
                    agentGuid = @agentGuid and eventtime <= @startTime
                    AND description LIKE 'Script Summary:%' {0}
                ORDER BY rawEventTime DESC",
                searchClause);

                // The inner join to scriptIf drops log rows whose scriptId has no scriptIf row,
                // such as after DeleteAgentProcedureIfExists has removed it. WITH(NOLOCK) reads
                // without waiting on writers' locks, so rows that are still being written can
                // appear.
                var dt = ADOGateway.FillDataTable(sql, paramItems);

                // Total counts every matching row, not just the page that is returned. The log
                // text goes into Status, while the script's own description goes into Description.
                var total = dt.Rows.Count;

                // Skip and Take page in memory after the whole result has been read. For example,
                // Page 3 with PageSize 25 skips 50 rows and returns rows 51 to 75. Page 1 skips
                // none, and a Page below 1 gives a negative skip, which LINQ treats as zero.
                IList<AgentProcedureLog> rows = dt.Rows.Cast<DataRow>().Select(row => new AgentProcedureLog
                {
                    ScriptId = row["scriptId"].ToString(),
                    Name = row["scriptName"].ToString(),
                    EventTime = Utility.ToUnixTime(Convert.ToDateTime(row["eventTime"])),
                    Description = row["scriptDescription"].ToString(),
                    AdminName = row["actionAdmin"].ToString(),
                    Status = row["description"].ToString()
                })
                .Skip((agentLog.Page - 1) * agentLog.PageSize)
                .Take(agentLog.PageSize)
                .ToList();

                return new AgentProcedureHistoryResult
                {
                    Total = total,
                    Data = rows
                };
            }
            catch (Exception ex)
            {
                // The agent guid goes into the log entry, and the same text is returned in
                // LogMessage; Data is left unset.
                var logEntry = string.Format("{0} - Failure.  Agent:[{1}]; Error:[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, agentLog.AgentGuid, ex.Message);
                Logger.Error(logEntry);
                return new AgentProcedureHistoryResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logEntry
                };
            }
        }

        public AgentProcedureLogResult GetProcedureLogData(AdminSessionInfo userInfo, AgentLogSearch agentLog)
        {
            try
            {
                var searchClause = "";
                // As in history, an empty Search adds no clause, and a null Search throws and is
                // caught as a failure.
                if (agentLog.Search.Length > 0)
                {
                    searchClause += " AND (description like @search or l.scriptname like @search) ";
                }

                var paramItems = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentLog.AgentGuid),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@tzMinOffset", DbType.Int32, userInfo.TimeZoneOffset),
                    ADOGateway.CreateParameter("@search", DbType.String, "%" + agentLog.Search + "%"),
                    ADOGateway.CreateParameter("@startTime", DbType.DateTime, agentLog.StartTime)
                };

                // Unlike history, this includes every log row for the agent. The grouped names are
                // passed through dbo.xlate for the admin's language.
                string sql = string.Format(@"
                SELECT l.scriptId,
                    case 
                        when l.scriptName in ('VNCBegin', 'VNCNotify','VNCStart','VNCPing','VNCDirect','VNCSetup','Remote Control') then dbo.xlate('Remote Control', 0, @adminId)
                        when l.scriptName = 'SendMsgScript' then dbo.xlate('Send Message', 0, @adminId)
                        else l.scriptName
                    end as scriptName,
                    DATEADD(mi, @tzMinOffset, eventTime) AS eventTime,
                    eventTime as rawEventTime,
                    REPLACE(ISNULL(description, ''), 'Script Summary: ','') AS description,
                    ISNULL(actionAdmin, '') AS actionAdmin,
                    ISNULL(scriptDescription, '') AS scriptDescription
                FROM
                    scriptLog l WITH(NOLOCK) join scriptIf f WITH(NOLOCK)
                    on l.scriptId = f.scriptId
                WHERE agentGuid = @agentGuid and eventtime <= @startTime {0}
                ORDER BY rawEventTime DESC", searchClause);

                // Without the summary filter, remote-control and other non-summary lines come
                // through as well, and REPLACE still strips the prefix from the summary lines.
                var dt = ADOGateway.FillDataTable(sql, paramItems);

                var total = dt.Rows.Count;

                // Status receives the log text; unlike in the history list, no Description is set
                // on each entry.
                IList<AgentProcedureLog> rows = dt.Rows.Cast<DataRow>().Select(row => new AgentProcedureLog
                {
                    ScriptId = row["scriptId"].ToString(),
                    Name = row["scriptName"].ToString(),
                    EventTime = Utility.ToUnixTime(Convert.ToDateTime(row["eventTime"])),
                    AdminName = row["actionAdmin"].ToString(),
                    Status = row["description"].ToString()
                })
                .Skip((agentLog.Page - 1) * agentLog.PageSize)
                .Take(agentLog.PageSize)
                .ToList();

                return new AgentProcedureLogResult
                {
                    Total = total,
                    Data = rows
                };
            }
            catch (Exception ex)
            {
                // The same logging and failed-result shape as the history method, with the agent
                // guid in the entry.
                string logEntry = string.Format("{0} - Failure.  Agent:[{1}]; Error:[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, agentLog.AgentGuid, ex.Message);
                Logger.Error(logEntry);
                return new AgentProcedureLogResult
                {
                    Success = false,
                    Total = 0,
                    LogMessage = logEntry
                };
            }
        }

        /// <summary>
        /// Returns the admin's quick-run script list for the session, with a flag for scripts that
        /// contain a prompt step. The whole lookup runs as one SQL batch keyed only by the session
        /// id, so the admin and partition come from the appSession row, not from the other fields
        /// of userInfo. This method has no catch, so database errors reach the caller, and the
        /// batch can write default rows to adminRunNow as a side effect of a read.
        /// </summary>
        public AdminRunNowScriptResult GetAdminsRunNowScripts(AdminSessionInfo userInfo)
        {
            var paramItems = new DbParameter[]
            {
                ADOGateway.CreateParameter("@appSessionId", DbType.Int32, userInfo.SessionId)
            };

            // This batch takes the admin, group and partition from the session row, then fills a
            // table variable so it can try each source in turn. First come the admin's own rows,
            // then the partition-wide rows stored under adminId 0. Only when both are empty does
            // it write the fixed default rows for this admin and read them back. After that the
            // admin has rows of their own, so the defaults are written at most once per admin.
            // Rows whose script is gone keep a NULL name from the left join, and the final select
            // returns it as an empty string.
            var sql = @"
                DECLARE
                    @sessionAdminId int,
                    @adminGroupId int,
                    @sessionPartition int

                SELECT
                    @adminGroupId = adminGroupId,
                    @sessionAdminId = adminid,
                    @sessionPartition = partitionId
                FROM appSession
                WHERE appSessionId = @appSessionId

                DECLARE @AdminRunNowScripts TABLE (
                    [id] INT NOT NULL,
                    [scriptId] INT NOT NULL,
                    [displayOrder] INT NOT NULL,
                    [scriptName] NVARCHAR (260),
                    [scriptHasPrompts] TINYINT
                )

                INSERT INTO @AdminRunNowScripts
                ([id],[scriptId],[displayOrder],[scriptName],[scriptHasPrompts])
                SELECT a.id,a.scriptId, displayOrder,s.scriptName,0
                FROM adminRunNow a LEFT OUTER JOIN scriptIdTab s
                  ON a.scriptId=s.scriptId
                WHERE a.adminId=@sessionAdminId
                ORDER BY a.displayOrder

                IF NOT EXISTS (SELECT 1 FROM @AdminRunNowScripts)
                BEGIN
                    INSERT INTO @AdminRunNowScripts
                    ([id],[scriptId],[displayOrder],[scriptName])
                    SELECT a.id,a.scriptId, displayOrder,s.scriptName
                    FROM adminRunNow a LEFT OUTER JOIN scriptIdTab s
                      ON a.scriptId=s.scriptId
                    WHERE adminId=0
                      AND partitionId=@sessionPartition
                    ORDER BY displayOrder

                    IF NOT EXISTS(SELECT 1 FROM @AdminRunNowScripts)
                    BEGIN
                        -- nothing there so insert into the db for this admin and then pull again
                        INSERT INTO adminRunNow (adminId, scriptId, displayOrder, partitionId)
                        VALUES (@sessionAdminId, 1405, 1, @sessionPartition) -- Lock Workstation
                        INSERT INTO adminRunNow (adminId, scriptId, displayOrder, partitionId)
                        VALUES (@sessionAdminId, 1402, 2, @sessionPartition) -- Send Message
                        INSERT INTO adminRunNow (adminId, scriptId, displayOrder, partitionId)
                        VALUES (@sessionAdminId, 1435, 3, @sessionPartition) -- Flush DNS
                        INSERT INTO adminRunNow (adminId, scriptId, displayOrder, partitionId)
                        VALUES (@sessionAdminId, 1413, 4, @sessionPartition) -- Reboot
                        INSERT INTO adminRunNow (adminId, scriptId, displayOrder, partitionId)
                        VALUES (@sessionAdminId, 1437, 5, @sessionPartition) -- Shutdown

                        -- now try adminRunNow again
                        INSERT INTO @AdminRunNowScripts
                        ([id],[scriptId],[displayOrder],[scriptName],[scriptHasPrompts])
                        SELECT a.id,a.scriptId, displayOrder,s.scriptName, 0
                        FROM adminRunNow a LEFT OUTER JOIN scriptIdTab s
                          ON a.scriptId=s.scriptId
                        WHERE a.adminId=@sessionAdminId
                        ORDER BY a.displayOrder
                    END
                END

                -- check for script prompts
                DECLARE @scriptWithPrompt int
                DECLARE propmpt_cursor CURSOR FOR
                SELECT scriptId 
                FROM scriptThenElse
                WHERE teFunc=26 AND teFuncParam1=16

                OPEN propmpt_cursor
                FETCH NEXT FROM propmpt_cursor INTO @scriptWithPrompt

                WHILE @@FETCH_STATUS = 0
                BEGIN
                    UPDATE @AdminRunNowScripts
                    SET scriptHasPrompts = 1
                    WHERE scriptId=@scriptWithPrompt
    
                    FETCH NEXT FROM propmpt_cursor INTO @scriptWithPrompt
                END
                CLOSE propmpt_cursor
                DEALLOCATE propmpt_cursor

                SELECT 
                    id,scriptId,displayOrder,
                    ISNULL(scriptName,'') as scriptName,
                    ISNULL(scriptHasPrompts,0) as scriptHasPrompts
                FROM @AdminRunNowScripts";

            // The cursor walks every scriptThenElse row that matches teFunc 26 and teFuncParam1
            // 16, and sets scriptHasPrompts to 1 on any list row with that script id. Rows from
            // the admin's own or default branches start at 0. Rows from the partition-wide branch
            // start as NULL, which the final ISNULL returns as 0.
            var dt = ADOGateway.FillDataTable(sql, paramItems);

            // Total is the row count of the whole list, since it is not paged.
            var total = dt.Rows.Count;

            // DataRow looks up columns without regard to case, so "Id" and "ScriptId" find the
            // lower-case columns from the select.
            var rows = dt.Rows.Cast<DataRow>().Select(row => new AdminRunNowScript
            {
                ID = Convert.ToInt32(row["Id"]),
                ScriptId = Convert.ToInt32(row["ScriptId"]),
                DisplayOrder = Convert.ToInt32(row["DisplayOrder"]),
                ScriptName = row["ScriptName"].ToString(),
                ScriptHasPrompts = Convert.ToBoolean(row["scriptHasPrompts"])
            }).ToList();

            return new AdminRunNowScriptResult
            {
                Total = total,
                Data = rows
            };
        }
    }
}
