/*
 * Reads and writes per-administrator settings through ADOGateway with parameterized SQL: a theme
 * id, a theme skin, a rows-per-page value, and a list of run-now agent procedures kept in
 * adminRunNow. Each method builds its own parameter array, runs one statement (or one per item)
 * and maps DataTable rows into model objects; apart from the static logger no state is shared
 * between calls. Most methods catch exceptions and report them in a result object instead of
 * throwing, while GetAdminsAvailableScripts has no catch and lets exceptions reach the caller.
 * Procedures found with GetAdminsAvailableScripts can be added with AddAdminRunScripts, read back
 * with GetAdminRunNowList or GetAdminRunNowAgentList, and removed with RemoveAdminRunNowScript.
 */
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;
using System.Net.Http;
using Newtonsoft.Json;

namespace Belnetia.Pridavex.Api.Helpers
{
    public class AdminHelper
    {
        /// <summary>
        /// We need to make sure the logger gets initialized
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #region Methods

        /// <summary>
        /// Returns the themeid of an appadmindefaults row for the administrator, falling back to
        /// theme 1: a stored 4 returns 4, while 0 or a negative value returns 1. The query has no
        /// ORDER BY, so if several rows match, which one is read is not defined.
        /// </summary>
        public int GetAdminThemeId(decimal adminId)
        {
            int themeId = 0;
            try
            {
                //build parameters
                System.Data.Common.DbParameter[] parameters = new System.Data.Common.DbParameter[1];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Decimal, adminId);
                string execSql = "SELECT top 1 themeid from belnetia.appadmindefaults where adminId=@adminId";
                themeId = ADOGateway.ExecuteScalarInt(execSql, parameters);
            }
            catch (Exception ex)
            {
                //Log the exception
                string logMsg = string.Format(
                    "Failed loading admin default themeId for adminId: [{0}]: Error[{1}]",
                    adminId,
                    ex.Message);

                Logger.Error(logMsg);

                // Any database or conversion failure is logged and answered with the default theme
                // 1, so callers get a usable id rather than an exception.
                return 1;
            }

            //Return the themeid, use the default theme if we don't find a theme
            return (themeId <= 0 ? 1 : themeId);
        }

        /// <summary>
        /// Writes themeskinid, not the themeid column that GetAdminThemeId reads. An administrator
        /// with no appadmindefaults row gets one.
        /// </summary>
        public ResultInfo SetAdminThemeSkin(int adminId, long themeId)
        {
            try
            {
                //build parameters
                System.Data.Common.DbParameter[] parameters = new System.Data.Common.DbParameter[2];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId);
                parameters[1] = ADOGateway.CreateParameter("@themeId", DbType.Int32, themeId);

                //execute updatesql
                string execSql = @"if not exists(select adminId from belnetia.appadmindefaults where adminId=@adminId)
                                insert belnetia.appadmindefaults (adminId, themeskinid) values (@adminId, @themeId)
                            else
                                update belnetia.appadmindefaults set themeskinid=@themeId where adminId=@adminId";
                ADOGateway.ExecuteNonQuery(execSql, parameters);

                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                //Log the exception
                string logMsg = string.Format(
                    "Failed to set Admin Theme for adminId: [{0}]: Error[{1}]",
                    adminId,
                    ex.Message);

                Logger.Error(logMsg);

                // LogMessage carries the same text written to the log so the caller can surface
                // it.
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = logMsg
                };
            }
        }

        /// <summary>
        /// Stores the rows-per-page value in dbo.adminmachfilter for one administrator. Only an
        /// UPDATE is issued, so if the administrator has no row there nothing changes and Success
        /// is still true.
        /// </summary>
        public ResultInfo SetAdminMachFilter(int adminId, int rowsPerPage)
        {
            try
            {
                //build parameters
                System.Data.Common.DbParameter[] parameters = new System.Data.Common.DbParameter[2];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId);
                parameters[1] = ADOGateway.CreateParameter("@rows", DbType.Int32, rowsPerPage);

                //execute updatesql
                string execSql = @"update dbo.adminmachfilter set rowperpage=@rows where adminId=@adminId";
                ADOGateway.ExecuteNonQuery(execSql, parameters);

                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                //Log the exception
                string logMsg = string.Format(
                    "Failed to set GI Admin Machine Filter defaults for adminId: [{0}]: Error[{1}]",
                    adminId,
                    ex.Message);

                Logger.Error(logMsg);

                // As in SetAdminThemeSkin, the error is both logged and returned in LogMessage
                // instead of being thrown.
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = logMsg
                };
            }
        }

        /// <summary>
        /// Lists the administrator's run-now procedures in displayOrder. The LEFT OUTER JOIN keeps
        /// entries whose scriptId has no scriptIdTab row; their scriptName is DBNull, which
        /// ToString turns into an empty Name.
        /// </summary>
        public AdminRunNowProcResult GetAdminRunNowList(int adminId)
        {
            // Declared outside the try so the catch block can report the query text that was being
            // run.
            var execSql = "";
            try
            {
                //build parameters
                DbParameter[] parameters = new DbParameter[1];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId);
                execSql = @"SELECT a.id,a.scriptId,s.scriptName FROM adminRunNow a
                            LEFT OUTER JOIN scriptIdTab s ON a.scriptId=s.scriptId
                            WHERE a.adminId=@adminId ORDER BY a.displayOrder";
                var adminScriptsTable = ADOGateway.FillDataTable(execSql, parameters);
                IList<AdminRunNowProc> procs = adminScriptsTable.Rows.Cast<DataRow>().Select(row =>
                new AdminRunNowProc
                {
                    Id = Convert.ToInt32(row["id"]),
                    Name = row["scriptName"].ToString(),
                    ScriptId = Convert.ToInt32(row["scriptId"].ToString())
                }).ToList();
                // Total is the number of rows returned, so it equals the count of Data.
                return new AdminRunNowProcResult { Total = adminScriptsTable.Rows.Count, Data = procs };
            }
            catch (Exception ex)
            {
                // Failures are returned rather than thrown; the result carries a user-facing
                // message, the exception message, the stack trace and the query.
                return new AdminRunNowProcResult()
                {
                    Success = false,
                    UserMessage = string.Format("Error trying to retrieve the run now agent procudures for adminId({0})", adminId),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", execSql)
                };
            }
        }

        /// <summary>
        /// Deletes the admin/script pair from dbo.adminrunnow; a pair that is not there deletes
        /// nothing and still reports success. Remaining rows keep their displayOrder values, so
        /// gaps in the order can appear.
        /// </summary>
        public ResultInfo RemoveAdminRunNowScript(int adminId, int scriptId)
        {
            try
            {
                //build parameters
                DbParameter[] parameters = new DbParameter[2];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId);
                parameters[1] = ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId);
                string execSql = @"delete from dbo.adminrunnow where scriptid=@scriptid and adminid=@adminid";
                ADOGateway.ExecuteNonQuery(execSql, parameters);

                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = string.Format("Error trying to remove scriptId({1}) and adminId({0}) from agent procedure admin favorites.", adminId, scriptId),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace)
                };
            }
        }

        /// <summary>
        /// Like GetAdminRunNowList, but for one agent it adds the next scheduled run time and the
        /// last execution time, status and acting administrator. Here the join to scriptIdTab is an
        /// inner join, so list entries without a matching script are left out, while a missing
        /// schedule or status row still yields a row.
        /// </summary>
        public AdminRunNowProcAgentStatusResult GetAdminRunNowAgentList(int adminId, decimal agentGuid)
        {
            var execSql = "";           
            try
            {
                // DataHelper converts the two DateTime columns into tick counts for the result
                // objects.
                DataHelper dataHelper = new DataHelper();
                //build parameters
                DbParameter[] parameters = new DbParameter[2];
                parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId);
                parameters[1] = ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid);
                execSql = @"SELECT 
                            a.id,
                            a.scriptId,
                            s.scriptName,
                            hs.nextRunTime,
                            st.lastExecTime,
                            ISNULL(st.lastExecStatus, '') as lastExecStatus,
                            ISNULL(st.actionAdmin, '') as actionAdmin FROM adminRunNow a
                            JOIN scriptIdTab s ON a.scriptId=s.scriptId
                            LEFT OUTER JOIN Hermes.vScriptEventStatus hs on hs.scriptId=s.scriptId and hs.agentGuid=@agentGuid
                            LEFT OUTER JOIN scriptStatus st on st.scriptId=s.scriptId and st.agentGuid=@agentGuid
                            WHERE a.adminId=@adminId ORDER BY a.displayOrder";
                // ISNULL in the query turns missing status and admin values into empty strings, so
                // only the two time columns can still arrive as DBNull.
                var adminScriptsTable = ADOGateway.FillDataTable(execSql, parameters);
                // A DBNull lastExecTime or nextRunTime maps to 0; any other value is converted
                // with Convert.ToDateTime and then GetDateTimeTicks.
                IList<AdminRunNowProcAgentStatus> procsAgentStatus = adminScriptsTable.Rows.Cast<DataRow>().Select(row =>
                new AdminRunNowProcAgentStatus
                {
                    Id = Convert.ToInt32(row["id"]),
                    Name = row["scriptName"].ToString(),
                    ScriptId = Convert.ToInt32(row["scriptId"].ToString()),
                    LastExecTime = row["lastExecTime"] == DBNull.Value ? 0 : dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["lastExecTime"])),
                    LastExecStatus = row["lastExecStatus"].ToString(),
                    NextExecTime = row["nextRunTime"] == DBNull.Value ? 0 : dataHelper.GetDateTimeTicks(Convert.ToDateTime(row["nextRunTime"])),
                    ActionAdmin = row["actionAdmin"].ToString()
                }).ToList();
                // Total counts joined rows: if the schedule or status source returns more than one
                // row for a script and agent, that script appears more than once.
                return new AdminRunNowProcAgentStatusResult { Total = adminScriptsTable.Rows.Count, Data = procsAgentStatus };
            }
            catch (Exception ex)
            {
                return new AdminRunNowProcAgentStatusResult()
                {
                    Success = false,
                    UserMessage = string.Format("Error trying to retrieve the run now agent procudures for adminId({0})", adminId),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", execSql)
                };
            }
        }

        /// <summary>
        /// Returns the agent procedures the session may see, optionally filtered by name. There is
        /// no try/catch, so database errors propagate to the caller, and search must not be null
        /// because search.Length is read.
        /// </summary>
        public AdminScriptCollection GetAdminsAvailableScripts(AdminSessionInfo userInfo, string search)
        {
            //build parameters
            DbParameter[] parameters = new DbParameter[2];
            // Only the session id is passed; the SQL itself looks up the admin id, admin group and
            // partition from appSession.
            parameters[0] = ADOGateway.CreateParameter("@appSessionId", DbType.Int32, userInfo.SessionId);
            // The term is wrapped in % for a substring LIKE match, e.g. "disk" becomes "%disk%";
            // any % or _ typed by the user acts as a wildcard. The parameter is bound even when an
            // empty search leaves it unused.
            parameters[1] = ADOGateway.CreateParameter("@search", DbType.String, "%" + search + "%");

            // search for scripts by itemname string
            string searchSql = "";
            // An empty search adds no WHERE clause, so every row collected in the tree is
            // returned.
            if (search.Length > 0)
            {
                searchSql += " where itemname like @search";
            }

            //build sql based on user's scripts and access
            var execSql = string.Format(@"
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

                DECLARE @AgentProcedureTree TABLE (
                    [ItemName] NVARCHAR (100) NULL,
                    [ItemType] INT NULL,
                    [OpenClose] INT NULL,
                    [SubLevel] INT NULL,
                    [AdminId] INT NOT NULL,
                    [Id] INT NOT NULL,
                    [DisplayOrder] INT NULL,
                    [OwnerId] INT,
                    [FullPath] NVARCHAR (1000),
                    [DisplayPath] NVARCHAR (1500),
                    [SearchTypeId] INT,
                    [SearchType] NVARCHAR (100)
                )

                -- my scripts
                IF (dbo.fn_CheckAccess(@adminGroupId, 8009) = 1)
                BEGIN
                    INSERT INTO @AgentProcedureTree 
                    ([ItemName],[ItemType],[OpenClose],[SubLevel],[AdminId],[Id],[DisplayOrder],[OwnerId] ,[FullPath],[DisplayPath] ,[SearchTypeId],[SearchType])
                    SELECT *
                    FROM AgentProcedures.fn_SearchTree(1,@sessionAdminId, @sessionPartition)
                    ORDER BY FullPath
                END
                -- public scripts
                IF (dbo.fn_CheckAccess(@adminGroupId, 8010) = 1)
                BEGIN
                    INSERT INTO @AgentProcedureTree 
                    ([ItemName],[ItemType],[OpenClose],[SubLevel],[AdminId],[Id],[DisplayOrder],[OwnerId] ,[FullPath],[DisplayPath] ,[SearchTypeId],[SearchType])
                    SELECT *
                    FROM AgentProcedures.fn_SearchTree(2,@sessionAdminId, @sessionPartition)
                    ORDER BY FullPath
                END
                -- shared scripts
                IF (dbo.fn_CheckAccess(@adminGroupId, 8015) = 1)
                BEGIN
                    INSERT INTO @AgentProcedureTree 
                    ([ItemName],[ItemType],[OpenClose],[SubLevel],[AdminId],[Id],[DisplayOrder],[OwnerId] ,[FullPath],[DisplayPath] ,[SearchTypeId],[SearchType])
                    SELECT *
                    FROM AgentProcedures.fn_SearchTree(3,@sessionAdminId, @sessionPartition)
                    ORDER BY FullPath
                END

                SELECT SearchTypeId, SearchType, ItemName, Id, FullPath, DisplayPath
                FROM @AgentProcedureTree {0} order by SearchType, ItemName", searchSql);

            // The batch fills a table variable from up to three fn_SearchTree calls, each gated by
            // its own dbo.fn_CheckAccess check on the admin group, then returns the filtered rows
            // ordered by SearchType and ItemName; a group that passes none of the checks gets an
            // empty result.
            var adminScriptsTable = ADOGateway.FillDataTable(execSql, parameters);

            //get the total records
            int total = adminScriptsTable.Rows.Count;

            // Id and SearchTypeId go through Convert.ToInt32, so a NULL in either column throws
            // here.
            List<AdminScript> adminScripts = adminScriptsTable.Rows.Cast<DataRow>().Select(row =>
                new AdminScript
                {
                    DisplayPath = row["DisplayPath"].ToString(),
                    FullPath = row["FullPath"].ToString(),
                    Id = Convert.ToInt32(row["Id"]),
                    ItemName = row["ItemName"].ToString(),
                    SearchType = row["SearchType"].ToString(),
                    SearchTypeId = Convert.ToInt32(row["SearchTypeId"])
                }
                ).ToList();

            return new AdminScriptCollection
            {
                Total = total,
                Data = adminScripts
            };
        }

        /// <summary>
        /// Adds each script id to the session administrator's run-now list within their partition,
        /// one statement per id. An empty list runs nothing and reports success.
        /// </summary>
        public ResultInfo AddAdminRunScripts(AdminSessionInfo userInfo, IList scriptIds)
        {
            var execSql = "";
            try
            {
                // Elements of the non-generic IList are passed as parameter values as they are; an
                // exception on any id stops the loop, and later ids are not attempted.
                foreach (var scriptId in scriptIds)
                {
                    //build parameters
                    DbParameter[] parameters = new DbParameter[3];
                    parameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId);
                    parameters[1] = ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId);
                    parameters[2] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId);

                    //insert script if it does not exist
                    execSql = @"IF NOT Exists(select id from dbo.adminRunNow where adminId=@adminId and partitionid=@partitionId and scriptId=@scriptId)
                            BEGIN
	                            INSERT INTO dbo.adminRunNow (adminId, scriptId, displayOrder, partitionId)
	                            SELECT @adminId, @scriptId, ISNULL(max(displayOrder), 0) + 1, @partitionId
	                              FROM dbo.adminrunnow
	                             WHERE adminId=@adminId and partitionid=@partitionId
                            END";
                    // IF NOT EXISTS skips ids already on the list, so duplicates are ignored; a
                    // new entry goes after the current last one, e.g. existing displayOrder 1 and
                    // 2 gives 3, and an empty list gives ISNULL(NULL, 0) + 1 = 1.
                    ADOGateway.ExecuteNonQuery(execSql, parameters);
                }
                return new ResultInfo
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                // The user message names only the administrator, not which script id failed.
                return new ResultInfo()
                {
                    Success = false,
                    UserMessage = string.Format("Error trying to save favorite scripts to adminId({0}).", userInfo.AdminId),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace)
                };
            }
        }
        #endregion
    }
}
