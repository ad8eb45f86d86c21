/*
 * Serves Web API endpoints that list managed agents, build agent-procedure trees and lists, and
 * return per-agent logs, all tied to an admin session. Each action first resolves a session,
 * either from a sessionId argument or, when that argument is "0" or absent, from the request's
 * cookies. When the session is invalid, the action stops early with null or a failure result.
 * Filtered-agent, single-agent and log lookups are handed to AgentHelper. Agent lists, procedure
 * trees and the profile-item scope check run parameterized SQL directly through ADOGateway, using
 * the session's partition and scope. Where this class pages results itself, it loads the full
 * query result and pages it in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using NLog;
using System.Reflection;
using System.Web.Configuration;

using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Helpers;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Data;

namespace Belnetia.Pridavex.Api.Controllers
{
    /// <summary>
    /// Every action follows the same pattern: resolve the session, bail out on failure, then query.
    /// Failures mostly come back as null or as a result whose LogMessage carries the reason rather
    /// than as exceptions, so callers must check for both.
    /// </summary>
    public class AgentController : ApiController
    {
        /// <summary>
        /// Session helper that most actions use to turn a session id or the request cookies into
        /// session info. GetAgent and GetAgentListByGroupId use a separate SessionHelper instead.
        /// </summary>
        private readonly KSessionHelper _sh = new KSessionHelper();
        /// <summary>
        /// One static NLog logger for the class. Most failures are written at Debug level, so they
        /// only appear when Debug logging is enabled for this logger.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Replaces the field-initialized helper with a fresh one, so each controller instance owns
        /// its own KSessionHelper.
        /// </summary>
        public AgentController()
        {
            _sh = new KSessionHelper();
        }

        public AgentListResult GetSessionFilterAgents(string sessionId, int draw, int start = 0, int length = 10, int limit = 100, string sortingProperty = "DisplayName", string sortingDir = "ASC")
        {
            try
            {
                // GetCookieSessionInfo resolves the given session id and ValidateSessionInfo
                // decides whether it may be used. The helper query runs only on a Success result.
                var adminInfo = _sh.GetCookieSessionInfo(sessionId);
                var resultInfo = _sh.ValidateSessionInfo(adminInfo);

                if (resultInfo.Success)
                {
                    var ah = new AgentHelper();
                    // Draw, start, limit and the sort pair are passed straight to the helper,
                    // which does the filtering and paging.
                    return ah.GetFilteredAgents(adminInfo, draw, start, limit, sortingProperty, sortingDir);
                }

                // An invalid session yields a non-null failure result whose LogMessage explains
                // the rejection. The catch path, by contrast, yields null.
                return new AgentListResult() { Success = false, LogMessage = resultInfo.LogMessage };
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at Debug level. The caller sees a null
                // response and must treat it as a failure.
                Logger.Debug("****** Failure{0}: Error:[{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                return null;
            }
        }

        public AgentListResult GetFilteredAgents(string sessionId, decimal view=0, string group="0", string name="", int start=0, int length=10, int draw=-1,  int limit=100)
        {
            // A sessionId of "0" means the session is read from the request cookies through
            // HttpContext.Current; any other value is looked up directly. This lookup sits before
            // the try, so an exception from it is not caught here.
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            try
            {
                var ah = new AgentHelper();

                // Sorting is fixed to DisplayName ascending. View, group and name narrow the agent
                // set inside the helper.
                return ah.GetFilteredAgents(sessionInfo, view, group, name, draw, start, limit,"DisplayName","ASC");
            }
            catch (Exception ex)
            {
                // Logs the filter values alongside the error so a failed lookup can be reproduced.
                // The response is null.
                Logger.Debug("****** Failure{0}: View[{1}]; Group:[{2}]; MachineFilter:[{3}]; Error:[{4}]", MethodBase.GetCurrentMethod().Name, view, group, name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Filters are fixed to their defaults (view 0, group "0", empty name). Only draw, start
        /// and limit come from the request.
        /// </summary>
        public AgentListResult GetFilteredAgents()
        {
            var view = 0m;
            var group = "0";
            var name = "";

            try
            {
                // The session comes only from the cookies. A SessionId of "-1" is the helper's
                // failure marker, and SessionInfo then carries the reason, which is logged before
                // returning null.
                var sessionInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (sessionInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}-{1}", "GetFilteredAgents", sessionInfo.SessionInfo);
                    return null;
                }

                // Request.Params merges query string, form, cookie and server-variable values.
                // Here draw defaults to -1 when missing or empty. A non-numeric draw, start or
                // limit makes int.Parse throw a FormatException, which the catch turns into a null
                // response.
                var draw = -1;
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.Params["draw"]))
                {
                    draw = int.Parse(HttpContext.Current.Request.Params["draw"]);
                }

                var start = 0;
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.Params["start"]))
                {
                    start = int.Parse(HttpContext.Current.Request.Params["start"]);
                }

                // The default page size for this endpoint is 5 rows when no limit parameter is
                // sent.
                var limit = 5;
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.Params["limit"]))
                {
                    limit = int.Parse(HttpContext.Current.Request.Params["limit"]);
                }

                var ah = new AgentHelper();

                return ah.GetFilteredAgents(sessionInfo, view, group, name, draw, start, limit,"DisplayName","ASC");
            }
            catch (Exception ex)
            {
                Logger.Debug("****** Failure{0}: View[{1}]; Group:[{2}]; MachineFilter:[{3}]; Error:[{4}]", MethodBase.GetCurrentMethod().Name, view, group, name, ex.Message);
                return null;
            }
        }

        public IList<Select2Picker> GetAgentList(string search, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            try
            {
                if (sessionInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}-{1}", "GetAgentList", sessionInfo.SessionInfo);
                    return null;
                }

                var parameters = new DbParameter[3];
                // The search text becomes a LIKE prefix: each '*' turns into '%' and a trailing
                // '%' is appended. For example, "web*01" becomes "web%01%", matching names that
                // start with web and contain 01 later. A null search throws here, and the catch
                // returns null.
                parameters[0] = ADOGateway.CreateParameter("@displayName", DbType.String, search.Replace('*', '%') + "%");
                parameters[1] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, sessionInfo.PartitionId);
                parameters[2] = ADOGateway.CreateParameter("@scopeName", DbType.String, sessionInfo.ScopeName);

                // Machines are limited to the session's partition. Non-master admins are further
                // restricted by joining the scoped-machines function with the session's scope
                // name, while master admins see every machine in the partition.
                var query = "select mt.displayName, mt.agentGuidStr from machNameTab mt ";
                if (!sessionInfo.IsMasterAdmin) {
                    query += @" INNER JOIN dbo.fn_GetScopedMachinesForFilter( 1, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid ";
                }
                query += " WHERE mt.partitionId=@partitionId AND mt.displayName like @displayName order by displayName";
                // All three parameters are always bound. @scopeName is simply not referenced when
                // the scope join was left out.
                var ds = ADOGateway.FillDataTable(query, parameters);
                // Every matching row is loaded and only the first 100 become picker items. Because
                // of the ORDER BY, these are the first 100 by display name.
                var picker = (from DataRow row in ds.Rows
                              select new Select2Picker()
                              {
                                  // id carries the agent GUID as a string and text carries the
                                  // display name.
                                  id = row["agentGuidStr"].ToString(),
                                  text = row["displayName"].ToString()
                              }
                             ).Take(100).ToList();

                return picker;
            }
            catch (Exception ex)
            {
                Logger.Debug("{0}-{1}-Search: {2}-Error: {3}", "GetAgentList", sessionInfo.SessionInfo, search, ex.Message);
                return null;
            }
        }

        public AdminScriptTreeCollection GetAgentProcedureTree(string sessionId)
        {
            try
            {
                // The tree is built only when ValidateSessionInfo reports Success for the resolved
                // session.
                var adminInfo = _sh.GetCookieSessionInfo(sessionId);
                var resultInfo = _sh.ValidateSessionInfo(adminInfo);

                if (resultInfo.Success)
                {
                    var parameters = new DbParameter[1];
                    parameters[0] = ADOGateway.CreateParameter("@appSessionId", DbType.Int32, adminInfo.SessionId);
                    // The batch reads admin, admin group and partition from the appSession row,
                    // then adds rows from fn_SearchTree for types 1, 2 and 3. Each type is added
                    // only when fn_CheckAccess returns 1 for the admin group and the right paired
                    // with that type. An admin group granted none of the three rights gets an
                    // empty set and a tree with no nodes.
                    var ds = ADOGateway.FillDataTable(@"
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
                        FROM @AgentProcedureTree", parameters);

                    // Total counts raw procedure rows, not the tree nodes built below, which also
                    // include type and folder nodes.
                    var totalRecords = ds.Rows.Count;
                    // A flat node list in which each node names its parent by id; a parent of "#"
                    // marks a top-level node.
                    var results = new List<AdminScriptTree>();
                    foreach (DataRow row in ds.Rows)
                    {
                        // One top-level node per search type is created on the first row of that
                        // type, using the type id as the node id.
                        if (!results.Exists(x => x.id == row["SearchTypeId"].ToString()))
                        {
                            var item = new AdminScriptTree()
                            {
                                id = row["SearchTypeId"].ToString(),
                                parent = "#",
                                text = row["SearchType"].ToString()
                            };
                            results.Add(item);
                        }

                        var folderTree = row["FullPath"].ToString();
                        // Rows whose FullPath contains "myProcedures" add no folder or procedure
                        // nodes; only their type node can appear.
                        if (folderTree.IndexOf("myProcedures") == -1)
                        {
                            // FullPath is a dot-separated folder chain. For type 2 and FullPath
                            // "Ops.Disk", the loop adds folder "Ops" under node "2" and folder
                            // "Disk" under "Ops", and the procedure then goes under "Disk".
                            var folders = folderTree.Split(new[] { '.' });
                            var folderParent = "";
                            foreach (var folder in folders)
                            {
                                // Folder nodes are keyed by name alone. A folder name already
                                // present anywhere in the list is reused rather than added again,
                                // and later folders of this path hang under that existing node.
                                if (!results.Exists(x => x.id == folder))
                                {
                                    // Only a new first folder attaches to the type node. A
                                    // non-empty folderParent means an earlier folder of this path
                                    // is already the parent.
                                    if (folderParent == "")
                                    {
                                        // root
                                        folderParent = row["SearchTypeId"].ToString();
                                    }
                                    if (!results.Exists(x => x.id == folder))
                                    {
                                        var folderItem = new AdminScriptTree()
                                        {
                                            id = folder,
                                            parent = folderParent,
                                            text = folder
                                        };
                                        results.Add(folderItem);
                                    }
                                }
                                // The parent advances even when the folder already existed, so the
                                // chain continues from the existing node.
                                folderParent = folder;
                            }
                            // The procedure node uses the numeric Id as its id and sits under the
                            // last folder of its path.
                            var item = new AdminScriptTree()
                            {
                                id = row["Id"].ToString(),
                                parent = folderParent,
                                text = row["ItemName"].ToString()
                            };
                            results.Add(item);
                        }
                    }

                    return new AdminScriptTreeCollection()
                    {
                        Total = totalRecords,
                        Data = results
                    };
                }

                // An invalid session gives Total 0 and null Data rather than a null response, so
                // callers must check Data as well.
                return new AdminScriptTreeCollection()
                {
                    Total = 0,
                    Data = null
                };
            }
            catch (Exception ex)
            {
                Logger.Debug("****** Failure{0}: Error:[{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                // Exceptions from the SQL batch or the tree building are logged at Debug and yield
                // null.
                return null;
            }
        }

        /// <summary>
        /// Reads the session id from the "sessionId" cookie, falls back to 0 when the cookie is
        /// absent, and delegates to the string overload. The parse runs outside any try, so a
        /// non-numeric cookie value throws a FormatException to the caller.
        /// </summary>
        public AdminScriptCollection GetAgentProcedureList()
        {
            var sessionId = 0;
            var appSessionIdCookie = HttpContext.Current.Request.Cookies["sessionId"];
            if (appSessionIdCookie != null)
            {
                sessionId = int.Parse(appSessionIdCookie.Value);
            }
            return GetAgentProcedureList(sessionId.ToString());
        }
        public AdminScriptCollection GetAgentProcedureList(string sessionId)
        {
            try
            {
                var adminInfo = _sh.GetCookieSessionInfo(sessionId);
                var resultInfo = _sh.ValidateSessionInfo(adminInfo);

                if (resultInfo.Success)
                {
                    var parameters = new DbParameter[1];
                    parameters[0] = ADOGateway.CreateParameter("@appSessionId", DbType.Int32, adminInfo.SessionId);
                    // Same batch as GetAgentProcedureTree: the session's admin, group and
                    // partition decide which of the three procedure sets are included.
                    var ds = ADOGateway.FillDataTable(@"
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
                    FROM @AgentProcedureTree", parameters);

                    // Total is the row count of the combined set from all granted types.
                    var totalRecords = ds.Rows.Count;
                    // Each row maps directly to an AdminScript. Id and SearchTypeId go through
                    // Convert.ToInt32, and FullPath and DisplayPath are kept as returned, with no
                    // folder splitting.
                    var results = (from DataRow row in ds.Rows
                        select new AdminScript()
                        {
                            DisplayPath = row["DisplayPath"].ToString(),
                            FullPath = row["FullPath"].ToString(),
                            Id = Convert.ToInt32(row["Id"]),
                            ItemName = row["ItemName"].ToString(),
                            SearchType = row["SearchType"].ToString(),
                            SearchTypeId = Convert.ToInt32(row["SearchTypeId"])
                        }
                        ).ToList();

                    return new AdminScriptCollection()
                    {
                        Total = totalRecords,
                        Data = results
                    };
                }

                return new AdminScriptCollection()
                {
                    Total = 0,
                    Data = null
                };
            }
            catch (Exception ex)
            {
                // Any SQL or conversion exception is logged at Debug and the response is null.
                Logger.Debug("****** Failure{0}: Error:[{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                return null;
            }
        }

        [HttpGet]
        public AgentListResult GetAgent(string sessionid, string agentGuid)
        {
            // A null result from ValidateSession is treated as an invalid session and answered
            // with a failure result whose UserMessage names the action.
            var sh = new SessionHelper();
            var resultInfo = sh.ValidateSession(sessionid, "GetAgent");

            if (resultInfo == null)
            {
                return new AgentListResult() { Success = false, UserMessage = "GetAgent: Invalid session" };
            }
            var ah = new AgentHelper();
            // agentGuid arrives as a string and is converted to decimal. A non-numeric value
            // throws a FormatException, which this action does not catch.
            return ah.GetAgent(Convert.ToDecimal(agentGuid),resultInfo);
        }

        public JqueryDataTablePager GetAgentListByGroupId()
        {
            // All inputs come from the raw query string: the DataTables parameters sEcho,
            // iDisplayStart, iDisplayLength, sSearch, iSortCol_0 and sSortDir_0, plus id, type,
            // viewId and sessionId.
            var qs = HttpUtility.ParseQueryString(Request.RequestUri.Query);

            // These initial values only satisfy the declarations. Every value is reassigned inside
            // the try, and any failure there returns null before it is used.
            var sessionId = "0";
            var sEcho = "";
            var start = 0;
            var length = 10;
            var search = "";
            var sortCol = 1;
            var sortDir = "asc";
            var id = "0";
            var viewtype = "group";
            var viewId = 0;
            AdminSessionInfo sessionInfo;

            try
            {
                var sh = new SessionHelper();
                // A missing sessionId, sSearch, sSortDir_0 or type parameter makes the ToString,
                // Trim or ToLower call throw, and the catch returns null. A missing id becomes
                // "0", and missing numeric parameters become 0 because Convert.ToInt32 maps a null
                // string to 0.
                sessionId = qs["sessionId"].ToString();
                sessionInfo = sh.ValidateSession(sessionId, "GetMachineCounterList");

                if (sessionInfo == null)
                {
                    return null;
                }

                sEcho = qs["sEcho"];
                start = Convert.ToInt32(qs["iDisplayStart"]);
                length = Convert.ToInt32(qs["iDisplayLength"]);
                search = qs["sSearch"].Trim();
                sortCol = Convert.ToInt32(qs["iSortCol_0"]);
                sortDir = qs["sSortDir_0"].ToString();
                id = string.IsNullOrEmpty(qs["id"]) ? "0" : qs["id"];
                viewtype = qs["type"].ToLower();
                viewId = Convert.ToInt32(qs["viewId"]);
            }
            catch (Exception ex)
            {
                Logger.Error("GetAgentListByGroupId: invalid http request parameters[{0}]", ex.Message);
                return null;
            }

            // The first query only fetches a name for the grid title. By default it reads a
            // machine group name for @id. Type "org" switches to the org reference and, when id is
            // positive, prepares an orgFK filter for the main query. Type "view" rebinds @id as an
            // Int32 holding viewId and reads the view name.
            var parameters = new DbParameter[1];
            parameters[0] = ADOGateway.CreateParameter("@id", DbType.Decimal, Convert.ToDecimal(id));
            var query = "select groupname from machgroup where machgroupguid=@id";
            var orgKey = "";
            if (viewtype == "org")
            {
                query = "select ref from kasadmin.org where id=@id";
                orgKey = Convert.ToDecimal(id) > 0 ? " AND mg.orgFK=@id " : "";
            }
            else if (viewtype == "view")
            {
                parameters[0] = ADOGateway.CreateParameter("@id", DbType.Int32, viewId);
                query = "select viewname from dbo.viewdef where viewid=@id";
            }

            // The scalar result is used only to build GridTitle below.
            var name = ADOGateway.ExecuteScalarString(query, parameters);

            // A fresh parameter set for the main query. Display name is matched as a prefix with
            // '*' as a wildcard, while computer name, OS type, OS info and IP are matched anywhere
            // in the value using the raw search text. For search "10.0", @displayName is "10.0%"
            // and the other four are "%10.0%".
            parameters = new DbParameter[9];
            parameters[0] = ADOGateway.CreateParameter("@displayName", DbType.String, search.Replace('*', '%') + "%");
            parameters[1] = ADOGateway.CreateParameter("@computerName", DbType.String, "%" + search + "%");
            parameters[2] = ADOGateway.CreateParameter("@osType", DbType.String, "%" + search + "%");
            parameters[3] = ADOGateway.CreateParameter("@osInfo", DbType.String, "%" + search + "%");
            parameters[4] = ADOGateway.CreateParameter("@ipAddress", DbType.String, "%" + search + "%");
            parameters[5] = ADOGateway.CreateParameter("@id", DbType.Decimal, Convert.ToDecimal(id));
            parameters[6] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, sessionInfo.PartitionId);
            parameters[7] = ADOGateway.CreateParameter("@scopeName", DbType.String, sessionInfo.ScopeName);
            parameters[8] = ADOGateway.CreateParameter("@viewId", DbType.Int32, viewId);


            // viewId is parsed as an int and must be positive, so the function name is
            // fvFilterView followed by its digits. For example, viewId 12 joins
            // dbo.fvFilterView12.
            var viewJoin = "";
            if (viewId > 0)
            {
                viewJoin = $" join dbo.fvFilterView{viewId} fv on mt.agentguid=fv.agentguid ";
            }

            var groupFilter = "";

            // id is never empty after parsing, so type "group" always filters on machgroupguid =
            // @id and titles the grid "Machine Group [ name ]".
            if (id.Length > 0 && viewtype == "group")
            {
                groupFilter =
                    " AND mt.machgroupguid=@id";
                name = $"Machine Group [ {name} ]";
            }
            else
            {
                //Organizations :machGroup is one per org.
                groupFilter = $@" JOIN machGroup mg ON mg.machGroupGuid = mt.machGroupGuid {orgKey}
                                    INNER JOIN dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mg.machgroupguid=sc.machgroupguid ";
                // For org and view types, the main query instead joins machGroup, optionally
                // narrowed by orgFK, plus the scoped-groups function for the session's partition
                // and scope. The title then names a View or an Organization.
                name = viewtype == "view" ?
                    $"View [ {name} ] " :
                    $"Organization [ {name} ] ";
            }

            // groupFilter and viewJoin are spliced in right after the machNameTab join because
            // both may contain JOIN clauses, and those must come before the WHERE.
            query = $@"select va.displayName, va.online, va.agentGuidStr, va.currentLogin,
                    mt.machGroupGuid, ui.computerName, ui.osInfo, ui.osType, ui.defaultGateway, 
                    ui.ipAddress, ui.macAddr from vAgentLabel va
                    JOIN machNameTab mt ON mt.agentGuid = va.agentGuid {groupFilter} {viewJoin}
                    JOIN userIpInfo ui ON ui.agentGuid = va.agentGuid
                    WHERE mt.partitionId=@partitionId";
            // The OR search clause is added only for a non-empty search, so an empty search
            // returns every machine the joins allow.
            if (!string.IsNullOrEmpty(search))
            {
                query += @" AND (mt.displayName like @displayName OR ui.computerName like @computerName OR ui.osType like @osType OR ui.osInfo like @osInfo OR ui.IpAddress like @ipAddress)";
            }

            string orderBy;
            // sortCol is the grid column index: 0 is display name, 1 computer name, 2 OS type, 3
            // IP and 4 MAC; any other index sorts by display name. Only these fixed column names
            // and ASC or DESC enter the SQL text.
            switch (sortCol)
            {
                case 0:
                    orderBy = " order by mt.displayName";
                    break;
                case 1:
                    orderBy = " order by ui.computerName";
                    break;
                case 2:
                    orderBy = " order by ui.osType";
                    break;
                case 3:
                    orderBy = " order by ui.IpAddress";
                    break;
                case 4:
                    orderBy = " order by ui.macAddr";
                    break;
                default:
                    orderBy = " order by mt.displayName";
                    break;
            }

            // dataTables build the query to get the data + totals
            query = query + orderBy + " " + (string.Equals(sortDir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");

            // The whole ordered result is loaded first, and paging happens afterwards in memory.
            var ds = ADOGateway.FillDataTable(query, parameters);

            // Skip and Take apply the grid's window: start 20 with length 10 returns rows 21 to
            // 30. The query stays lazy until ToList below.
            var results =
                   (from DataRow row in ds.Rows
                       select new Agent()
                       {
                           AgentGuid = row["agentGuidStr"].ToString(),
                           DisplayName = row["displayName"].ToString(),
                           OsInfo = row["osInfo"].ToString(),
                           OsType = row["osType"].ToString(),
                           OnlineStatus = row["online"].ToString(),
                           IpAddress = row["ipAddress"].ToString(),
                           CurrentUser = row["currentLogin"].ToString(),
                           MacAddress = row["macAddr"].ToString(),
                           ComputerName = row["computerName"].ToString()
                       }
                   ).Skip(start).Take(length);

            // Both totals are the full row count before paging. For example, 250 matches report
            // 250 in each while aaData holds at most length rows. sEcho is echoed back so the grid
            // can pair this reply with its request.
            return new JqueryDataTablePager
            {
                sEcho = sEcho,
                iTotalRecords = ds.Rows.Count,
                iTotalDisplayRecords = ds.Rows.Count,
                GridTitle = name,
                aaData = results.ToList()
            };
        }

        public AgentResult GetAgentList(string sessionId, string page="1", string start="0", string limit="10", string search="", string sortCol="displayName", string sortDir="DESC")
        {
            // Declared outside the try so the catch can report the SQL text built so far, or an
            // empty string if the failure came before the query was built.
            var query = "";
            try
            {
                var adminInfo = _sh.GetCookieSessionInfo(sessionId);
                var resultInfo = _sh.ValidateSessionInfo(adminInfo);

                if (resultInfo.Success)
                {
                    // limit and start arrive as strings. An empty or non-numeric value throws a
                    // FormatException in Convert.ToInt32 and reaches the catch, while null would
                    // convert to 0.
                    var takeCtr = Convert.ToInt32(limit);
                    var skipCtr = Convert.ToInt32(start);

                    var parameters = new DbParameter[2];
                    // Only the display name is searched here, as a prefix with '*' mapped to '%',
                    // and rows are limited to the session's partition.
                    parameters[0] = ADOGateway.CreateParameter("@displayName", DbType.String, search.Replace('*', '%') + "%");
                    parameters[1] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, adminInfo.PartitionId);
                    query = @"select va.displayName, va.online, va.agentGuidStr, va.currentLogin,
                        mt.machGroupGuid, ui.computerName, ui.osInfo, ui.osType, ui.defaultGateway,
                        ui.ipAddress, ui.macAddr from vAgentLabel va
                        JOIN machNameTab mt ON mt.agentGuid = va.agentGuid
                        JOIN userIpInfo ui ON ui.agentGuid = va.agentGuid
                        WHERE mt.partitionId=@partitionId";
                    if (!string.IsNullOrEmpty(search))
                    {
                        query += " AND mt.displayName like @displayName";
                    }

                    string orderBy;
                    // sortCol is matched case-insensitively against ipaddress, ostype, osinfo and
                    // online; anything else, including the default "displayName", sorts by display
                    // name. The direction is DESC only for "desc" in any letter case, otherwise
                    // ASC.
                    switch (sortCol.ToLower())
                    {
                        case "ipaddress":
                            orderBy = " order by ui.ipaddress";
                            break;
                        case "ostype":
                            orderBy = " order by ui.ostype";
                            break;
                        case "osinfo":
                            orderBy = " order by ui.osinfo";
                            break;
                        case "online":
                            orderBy = " order by va.online";
                            break;
                        default:
                            orderBy = " order by mt.displayName";
                            break;
                    }

                    // dataTables build the query to get the data + totals
                    query = query + orderBy + " " + (string.Equals(sortDir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC");

                    // Everything matching is loaded before paging. For example, start 10 and limit
                    // 10 over 35 rows return rows 11 to 20 with Total 35.
                    var ds = ADOGateway.FillDataTable(query, parameters);

                    var results = (from DataRow row in ds.Rows
                                   select new Agent()
                                   {
                                       AgentGuid = row["agentGuidStr"].ToString(),
                                       DisplayName = row["displayName"].ToString(),
                                       OsInfo = row["osInfo"].ToString(),
                                       OsType = row["osType"].ToString(),
                                       OnlineStatus = row["online"].ToString(),
                                       IpAddress = row["ipAddress"].ToString(),
                                       CurrentUser = row["currentLogin"].ToString(),
                                       MacAddress = row["macAddr"].ToString(),
                                       ComputerName = row["computerName"].ToString()
                                   }
                                ).Skip(skipCtr).Take(takeCtr).ToList();

                    return new AgentResult()
                    {
                        Total = ds.Rows.Count,
                        Data = results
                    };
                }

                // A rejected session returns Success false with the validator's LogMessage and no
                // data.
                return new AgentResult()
                {
                    Success = false,
                    Total = 0,
                    Data = null,
                    LogMessage = resultInfo.LogMessage
                };
            }
            catch (Exception ex)
            {
                // The error result carries a user-facing message with the session id, the
                // exception message, the stack trace and the query text.
                return new AgentResult()
                {
                    UserMessage = string.Format("Error trying to retrieve the agents for session({0})", sessionId),
                    LogMessage = string.Format("Error Message: {0}", ex.Message),
                    CallStack = string.Format("Call Stack: {0}", ex.StackTrace),
                    ExecSql = string.Format("Query: {0}", query)
                };
            }
        }

        public AgentProcedureLogResult GetAgentProcedureHistory(string sessionId, decimal agentGuid, int numRows)
        {
            // Session resolution: "0" reads the cookies, any other value is looked up by id. A
            // SessionId of "-1" marks failure, and the reason in SessionInfo is both logged and
            // returned as LogMessage.
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAgentProcedureHistory", sessionInfo.SessionInfo);
                return new AgentProcedureLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Only the agent id and row count reach the helper; the session serves only as the
            // gate above.
            return ah.GetAgentProcedureHistory(agentGuid, numRows);
        }

        public AgentProcedureLogResult GetAgentProcedureLog(string sessionId, decimal agentGuid, int numRows)
        {
            // Same session gate as GetAgentProcedureHistory, with the failure reason returned in
            // LogMessage.
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAgentProcedureLog", sessionInfo.SessionInfo);
                return new AgentProcedureLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // As with the history call, only agentGuid and numRows are passed on.
            return ah.GetAgentProcedureLog(agentGuid, numRows);
        }

        public AgentProcedureLogResult GetLastAgentProcedureLog(string sessionId, decimal agentGuid, int scriptId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetLastAgentProcedureLog", sessionInfo.SessionInfo);
                return new AgentProcedureLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // scriptId is passed along with agentGuid to the helper; the session is not passed on.
            return ah.GetLastAgentProcedureLog(agentGuid, scriptId);
        }

        public AgentProcedurePendingResult GetAgentPendingProcedures(string sessionId, decimal agentGuid)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAgentPendingProcedures", sessionInfo.SessionInfo);
                return new AgentProcedurePendingResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Unlike the three procedure-log lookups above, this call also hands the session info
            // to the helper.
            return ah.GetAgentPendingProcedures(agentGuid, sessionInfo);
        }

        /// <summary>
        /// The POST endpoints below share one shape. The search criteria come from the request body
        /// and sessionId is a simple parameter bound from the URI. An invalid session returns an
        /// empty result of the endpoint's own type with the reason in LogMessage.
        /// </summary>
        [HttpPost]
        public AgentLogResult GetAgentLog(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // The posted AgentLogSearch is forwarded together with the session info, so the helper
            // can apply both.
            return ah.GetAgentLog(sessionInfo, agentLog);
        }
        [HttpPost]
        public WindowsEventLogResult GetAgentWindowsEventLogLog(AgentEventLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new WindowsEventLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Uses the event-log search type AgentEventLogSearch rather than AgentLogSearch, and
            // returns a WindowsEventLogResult.
            return ah.GetAgentEventLog(sessionInfo, agentLog);
        }

        [HttpPost]
        public AgentConfigLogResult GetAgentConfigurationLog(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentConfigLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Configuration-log lookup, forwarding the same session and criteria pair.
            return ah.GetAgentConfigLog(sessionInfo, agentLog);
        }

        [HttpPost]
        public RemoteControlLogResult GetAgentRemoteControlLog(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new RemoteControlLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Remote-control log lookup, forwarding the same session and criteria pair.
            return ah.GetAgentRemoteControlLog(sessionInfo, agentLog);
        }

        [HttpPost]
        public LegacyRemoteControlLogResult GetAgentLegacyRemoteControlLog(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new LegacyRemoteControlLogResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Legacy remote-control log lookup with the same inputs as the other log endpoints.
            return ah.GetAgentLegacyRemoteControlLog(sessionInfo, agentLog);
        }

        [HttpPost]
        public AgentAdminNotesResult GetAgentAdminNotes(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentAdminNotesResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            var ah = new AgentHelper();

            // Admin-notes lookup with the same inputs as the log endpoints.
            return ah.GetAgentAdminNotes(sessionInfo, agentLog);
        }

       

        [HttpPost]
        public ResultInfo DeleteUserProfileItem(AgentDeleteFile agentFiles, string sessionId)
        {
            var sessionInfo = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                // On an invalid session the reply is an AgentAdminNotesResult holding only the
                // reason in LogMessage.
                return new AgentAdminNotesResult
                {
                    LogMessage = sessionInfo.SessionInfo
                };
            }

            // Before anything is deleted, the agent must appear among the machines returned by
            // fn_GetScopedMachinesForFilter for the session's partition and scope. A count of 0
            // stops here with a failure that names the agent.
            var parameters = new DbParameter[3];
            parameters[0] = ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(agentFiles.AgentGuid));
            parameters[1] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, sessionInfo.PartitionId);
            parameters[2] = ADOGateway.CreateParameter("@scopeName", DbType.String, sessionInfo.ScopeName);
            if (ADOGateway.ExecuteScalarInt("select count(*) from dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc where sc.agentGuid = @agentGuid", parameters) == 0)
            {
                return new ResultInfo { Success = false, LogMessage = string.Format("Agent [{0}] is not in the session's scope", agentFiles.AgentGuid) };
            }

            var ah = new AgentHelper();
            // Only the agent id, the relative path and the item name go to the helper; the session
            // is not passed on.
            return ah.DeleteUserProfileItem(agentFiles.AgentGuid, agentFiles.RelativePath, agentFiles.ItemToDelete);
        }
    }
}
