/*
 * Reads and writes per-admin session state in the database through ADOGateway, always with bound
 * parameters. OrgGroupHelper lists machine groups and views as id/name pairs. RSessionHelper keeps
 * an rSession row per admin holding a machine-name filter, a group id, a view id and a page size.
 * GetRSession reads that row; when no row matches the current session, it rebuilds the values with
 * GetPridavexAdminMachFilter and writes them back through SetRSession, which also passes the
 * filter on to SetAdminMachineFilter. SessionHelper turns a session id or cookie into an
 * AdminSessionInfo, extends the expiration on each successful lookup, and expires or deletes app
 * and web-service sessions.
 */
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Api.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.Helpers;
using IdName = Belnetia.Pridavex.Common.Models.IdName;
using DataPridavexHelper = Belnetia.Pridavex.Data.Helpers.PridavexHelper;
using CommonSessionHelper = Belnetia.Pridavex.Common.SessionHelper;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Holds no state; each call runs a fresh query and builds a new list, so results are never
    /// cached between calls.
    /// </summary>
    public class OrgGroupHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns every machine group ordered by name, with machGroupGuid as the id.
        /// Convert.ToDecimal throws if an id value is DBNull or not numeric, so one bad row fails
        /// the whole call.
        /// </summary>
        public IList<IdName> GetGroupList()
        {
            var sqlstatement = "select machGroupGuid as id, groupName as name from dbo.machGroup order by name";

            var queryResults = ADOGateway.FillDataTable(sqlstatement);

            IList<IdName> groups = new List<IdName>();
            foreach (DataRow dr in queryResults.Rows)
            {
                // A DBNull name becomes an empty string through ToString, so names in the list are
                // never null.
                groups.Add(new IdName
                {
                    id = Convert.ToDecimal(dr["id"]),
                    name = dr["name"].ToString()
                });
            }
            return groups;
        }

        /// <summary>
        /// Returns views whose name contains searchPhrase, or all views when the phrase is empty. A
        /// null phrase is not equal to "", so the WHERE clause is added, and the parameter becomes
        /// "%%", which matches every non-null name.
        /// </summary>
        public IList<IdName> GetViewList(string searchPhrase)
        {
            var sqlstatement = "select viewId as id, viewName as name from dbo.viewDef";

            if (searchPhrase != "")
            {
                sqlstatement = sqlstatement + " where viewName like @searchPhrase";
            }

            // ORDER BY is appended after the optional WHERE clause so that the clause order stays
            // valid in both forms of the query.
            sqlstatement = sqlstatement + " order by name";

            var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@searchPhrase", DbType.String, "%" + searchPhrase + "%") };
            var queryResults = ADOGateway.FillDataTable(sqlstatement, dbParameters);

            IList<IdName> views = new List<IdName>();
            foreach (DataRow dr in queryResults.Rows)
            {
                views.Add(new IdName
                {
                    id = Convert.ToDecimal(dr["id"]),
                    name = dr["name"].ToString()
                });
            }
            return views;
        }
    }

    /// <summary>
    /// Static helpers around the rSession row. A group id travels as a string and a view id as a
    /// decimal, and stored filters use % where callers see *.
    /// </summary>
    public class RSessionHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger(); 

        /// <summary>
        /// Looks up the admin's row for this exact app session and partition. When none exists, for
        /// example because the stored row still carries an earlier session id, the stored filter is
        /// loaded and rewritten through SetRSession. That MERGE on adminId updates the sessionId,
        /// so the next call finds the row directly.
        /// </summary>
        public static RSession GetRSession(AdminSessionInfo userInfo, int adminId)
        {
            // ISNULL supplies 0 for a missing group or view and 10 for a missing page size.
            // filterName may still be DBNull and is handled when the result is built.
            var sqlstatement = @"SELECT ISNULL(filterGroupId, 0) as filterGroupId, ISNULL(filterViewId,0) as filterViewId, filterName, 
                            sessionId, ISNULL(rowsperpage, 10) as rowsPerPage 
                            FROM belnetia.rSession WHERE adminId = @adminId and sessionid=@appSessionId and partitionId=@partitionId";

            var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@adminId", DbType.Decimal, adminId), ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId), ADOGateway.CreateParameter("@appSessionId", DbType.Decimal, userInfo.SessionId) };
            var queryResults = ADOGateway.FillDataTable(sqlstatement, dbParameters);

            if (queryResults.Rows.Count < 1)
            {                
                var filter = GetPridavexAdminMachFilter(userInfo);
                // The decimal group id is formatted with the invariant culture, so no group
                // separators or decimal comma reach SetRSession, which parses it back with
                // Convert.ToDecimal.
                return SetRSession(userInfo, filter.MachineFilter, filter.GroupFilterId.ToString(CultureInfo.InvariantCulture), filter.ActiveViewId, filter.RowsPerPage);
                
            }

            var result = new RSession
            {
                AdminId = adminId,
                FilterGroupId = queryResults.Rows[0]["filterGroupId"].ToString(),
                FilterViewId = Convert.ToDecimal(queryResults.Rows[0]["filterViewId"]),
                FilterName = queryResults.Rows[0]["filterName"] != DBNull.Value ? queryResults.Rows[0]["filterName"].ToString().Replace("%", "*") : string.Empty,
                SessionId = Convert.ToInt32(queryResults.Rows[0]["sessionId"]),
                RowsPerPage = Convert.ToInt32(queryResults.Rows[0]["rowsPerPage"])
            };

            // The view's flags are copied only when they equal 1; otherwise UseMachFil and
            // UseGroupFil keep the defaults of a new RSession. GetViewInfo takes an int, so the
            // decimal view id is truncated by the cast.
            if (result.FilterViewId > 0)
            {
                var pridavex = new PridavexHelper();
                var view = pridavex.GetViewInfo((int)result.FilterViewId);

                if (view != null)
                {
                    if (view.UseMachFil == 1)
                    {
                        result.UseMachFil = view.UseMachFil;                        
                    }
                    if (view.UseGroupFil == 1)
                    {
                        result.UseGroupFil = view.UseGroupFil;

                    }
                }
            } 
            return result;
        }

        /// <summary>
        /// Seeds rSession from the filters saved on the app session. The group filter is turned
        /// into a group id with GetGroupOrOrgGuid, and rowsPerPage is left at 0 so that SetRSession
        /// resolves it from the admin's defaults.
        /// </summary>
        public static RSession SetInitialBelnetiaAdminMachFilter(AdminSessionInfo userInfo)
        {                        
            var sessionHelper = new CommonSessionHelper();
            var appSession = sessionHelper.GetAppSession(Convert.ToDecimal(userInfo.SessionId));

            var pridavexHelper = new DataPridavexHelper();
            var groupId = pridavexHelper.GetGroupOrOrgGuid(userInfo.PartitionId, appSession.GroupIdFilter).ToString();

            return SetRSession(userInfo, appSession.MachineIdFilter, groupId, appSession.ViewIdFilter);
        }

        /// <summary>
        /// Works out the final filter values, then upserts them. A null name becomes "". An active
        /// view can replace the name with OverMachFil and the group with its GroupIdFil. A
        /// rowsPerPage of 0 is replaced by the admin's stored default, or by 10, which is then
        /// saved. The returned response carries the resolved values even when the write fails,
        /// because errors in the try block are only logged.
        /// </summary>
        public static RSession SetRSession(AdminSessionInfo userInfo, string name = "", string groupId = "0", decimal viewId = 0, int rowsPerPage = 0)
        {
            var response = new RSession();

            if (string.IsNullOrEmpty(name))
            {
                name = string.Empty;
            }

            if (viewId > 0)
            {
                var pridavex = new PridavexHelper();
                var view = pridavex.GetViewInfo((int)viewId);

                if (view != null)
                {
                    if (view.UseMachFil == 1)
                    {
                        response.UseMachFil = view.UseMachFil;
                        // The override applies only when OverMachFil is non-empty, so a blank
                        // override keeps the caller's name.
                        if (!string.IsNullOrEmpty(view.OverMachFil)) name = view.OverMachFil;
                    }
                    if (view.UseGroupFil == 1)
                    {
                        response.UseGroupFil = view.UseGroupFil;

                        // get guid for group name
                        var dbp = new DbParameter[1];
                        dbp[0] = ADOGateway.CreateParameter("@groupName", DbType.String, view.GroupIdFil);
                        var sql = "SELECT machGroupGuid, parentGroupGuid, orgfk FROM dbo.machgroup WHERE groupName= @groupName";
                        var grp = ADOGateway.FillDataTable(sql, dbp);

                        var helper = new DataPridavexHelper();
                        // The group id that is stored comes from GetGroupOrOrgGuid applied to the
                        // view's GroupIdFil. It replaces whatever groupId the caller passed.
                        groupId = helper.GetGroupOrOrgGuid(userInfo.PartitionId, view.GroupIdFil).ToString(CultureInfo.InvariantCulture);                        
                    }
                }
            }

            // Zero means no page size was given. The default is looked up under application "all",
            // page "global", key "rowsperpage" for this admin and partition.
            if (rowsPerPage == 0)
            {                
                var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
                var appDefaults = new AppAdminWebDefault
                {
                    AdminId = userInfo.AdminId,
                    Application = "all",
                    KeyName = "rowsperpage",
                    Page = "global",
                    PartitionId = userInfo.PartitionId
                };

                var pageSize = adminHelper.GetAppAdminWebDefaultsByKeyName(userInfo, appDefaults);
                // When no default exists, 10 is saved as the admin's default, so later calls read
                // it instead of landing here again.
                if (string.IsNullOrEmpty(pageSize))
                {
                    adminHelper.SetAdminRowsPerPage(userInfo, "all", 10);
                    rowsPerPage = 10;
                }
                else
                {
                    // A non-numeric stored default makes Convert.ToInt32 throw. This runs before
                    // the try block, so the exception reaches the caller and nothing is written.
                    rowsPerPage = Convert.ToInt32(pageSize);
                }

            }

            try
            {
                // The response is filled before the database write, so on a failure the caller
                // still receives the resolved values, even though they were not saved.
                response.AdminId = userInfo.AdminId;
                response.FilterGroupId = groupId;
                response.FilterViewId = viewId;
                response.FilterName = name;
                response.SessionId = Convert.ToInt32(userInfo.SessionId);
                response.RowsPerPage = rowsPerPage;

                // * in the name is turned back into % for storage. groupId is a string bound as
                // DbType.Decimal, so a non-numeric value fails inside the try block and is logged.
                var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@name", DbType.String, name.Replace("*", "%")), ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId), ADOGateway.CreateParameter("@viewId", DbType.Decimal, viewId), ADOGateway.CreateParameter("@sessionId", DbType.Decimal, userInfo.SessionId), ADOGateway.CreateParameter("@adminId", DbType.Decimal, userInfo.AdminId), ADOGateway.CreateParameter("@rowsPerPage", DbType.Int32, rowsPerPage), ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId) };
                // The MERGE matches on adminId alone, so it updates the admin's existing row with
                // the current session and partition, or inserts one when the admin has none. The
                // OUTPUT $action result set is not read by ExecuteNonQuery.
                const string sqlStatement = @"MERGE belnetia.rSession AS Target
                            USING (SELECT @name as name, @groupId as groupId, @viewId as viewId, @sessionId as sessionId, @adminId as adminId, @rowsPerPage as rowsPerPage, @partitionId as partitionId) AS Source
                            ON (Target.adminId = Source.adminId)
                            WHEN MATCHED THEN
                                UPDATE SET Target.SessionId = Source.sessionId, Target.FilterName = Source.name, Target.FilterGroupId = Source.groupId,
                                        Target.FilterViewId = Source.viewId, Target.RowsPerPage = Source.rowsPerPage, Target.PartitionId = Source.partitionId
                            WHEN NOT MATCHED BY TARGET THEN
                                INSERT (AdminId, SessionId, filterName, filterGroupId, filterViewId, rowsPerPage, PartitionId)
                                VALUES (Source.adminId, Source.sessionId, Source.name, Source.groupId, Source.viewId, Source.rowsPerPage, Source.partitionId)
                            OUTPUT $action;";

                ADOGateway.ExecuteNonQuery(sqlStatement, dbParameters);
                
                // Convert.ToDecimal(groupId) runs after the MERGE has already committed, so a bad
                // group id can leave rSession updated while the admin machine filter is not.
                var machineFilter = new AdminMachFilter() { ActiveViewId = viewId, GroupFilterId = Convert.ToDecimal(groupId), MachineFilter = name };

                var dalPridavex = new PridavexHelper();
                dalPridavex.SetAdminMachineFilter(userInfo, machineFilter);

                return response;
            }
            catch (Exception ex)
            {
                // Only the exception message and admin id are logged; the exception is not
                // rethrown, and execution continues to return the response.
                Logger.Error("[{0}]: Error setting RSession: Admin[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, userInfo.AdminId, ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Sets the page size on the rSession rows whose sessionId matches, then saves the same
        /// value as the admin's default. These are two separate calls, so the first update stays if
        /// the second fails. On failure the exception message goes back as UserMessage with Success
        /// false.
        /// </summary>
        public static ResultInfo SetRSessionPageSize(AdminSessionInfo userInfo, int rowsPerPage = 10)
        {
            try 
            {
                var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.Decimal, userInfo.SessionId), ADOGateway.CreateParameter("@rowsPerPage", DbType.Int32, rowsPerPage) };
                var sqlStatement = "update belnetia.rsession set rowsperpage=@rowsPerPage where sessionId=@sessionId";

                ADOGateway.ExecuteNonQuery(sqlStatement, dbParameters);

                var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
                adminHelper.SetAdminRowsPerPage(userInfo, "all", rowsPerPage);

                return new ResultInfo
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new ResultInfo
                {
                    Success = false,
                    LogMessage = string.Format("Failed to set admin[{0}] defaults for rows per page", userInfo.AdminName),
                    UserMessage = ex.Message
                };
            }
        }      
    
        /// <summary>
        /// Returns the stored filter from the first rSession row for this admin and partition,
        /// whatever its session. Without such a row it uses the adminmachfil row for the admin,
        /// turning its group name into an id through GetGroupOrOrgGuid. When neither row exists, or
        /// any step throws, the zero and empty defaults are returned and the exception is
        /// swallowed.
        /// </summary>
        public static AdminMachFilter GetPridavexAdminMachFilter(AdminSessionInfo userInfo)
        {
            var response = new AdminMachFilter
            {
                ActiveViewId = 0,
                GroupFilter = "",
                GroupFilterId = 0,
                MachineFilter = "",
                RowsPerPage = 0
            };

            try
            {
                var sqlStatement = @"SELECT ISNULL(filterGroupId, 0) as filterGroupId, ISNULL(filterViewId,0) as filterViewId, filterName, 
                            sessionId, ISNULL(rowsperpage, 10) as rowsPerPage 
                            FROM belnetia.rSession WHERE adminId = @adminId and partitionId=@partitionId";

                var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId), ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId) };
                var queryResults = ADOGateway.FillDataTable(sqlStatement, dbParameters);

                if (queryResults.Rows.Count > 0)
                {
                    // filterName has no ISNULL, and DBNull.ToString gives "". Stored % wildcards
                    // are returned unchanged here, unlike in GetRSession.
                    response.MachineFilter = queryResults.Rows[0]["filterName"].ToString();
                    response.GroupFilterId = Convert.ToDecimal(queryResults.Rows[0]["filterGroupId"]);
                    response.ActiveViewId = Convert.ToDecimal(queryResults.Rows[0]["filterViewId"]);
                    response.RowsPerPage = Convert.ToInt32(queryResults.Rows[0]["rowsPerPage"]);
                }
                else
                {
                    dbParameters = new DbParameter[1];
                    dbParameters[0] = ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId);
                    // This lookup filters on adminid only, not partition. Only this path fills
                    // GroupFilter with the group name.
                    sqlStatement = "select machineidfil, groupidfil, rowperpage, activeviewid from dbo.adminmachfil where adminid=@adminid";

                    queryResults = ADOGateway.FillDataTable(sqlStatement, dbParameters);

                    var pridavex = new DataPridavexHelper();

                    if (queryResults.Rows.Count > 0)
                    {
                        var group = queryResults.Rows[0]["groupidfil"].ToString();
                        response.MachineFilter = queryResults.Rows[0]["machineidfil"].ToString();
                        response.GroupFilter = queryResults.Rows[0]["groupidfil"].ToString();                        
                        // GroupFilterId is resolved from the group name just read, so it can
                        // differ from a numeric id stored in rSession.
                        response.GroupFilterId = pridavex.GetGroupOrOrgGuid(userInfo.PartitionId, group);
                        response.ActiveViewId = Convert.ToDecimal(queryResults.Rows[0]["activeviewid"]);
                        response.RowsPerPage = Convert.ToInt32(queryResults.Rows[0]["rowPerPage"]);
                    }
                }
            }
            catch (Exception)
            {
                return response;
            }
            return response;
        }
    }

    /// <summary>
    /// Instance helpers for app and web-service sessions. Every successful GetSessionInfo also
    /// pushes the expiration forward through ExtendSessionTimeout.
    /// </summary>
    public class SessionHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sets the app session and the admin's administrators row to expire sessionPeriod seconds
        /// from now, where a null period counts as 1800 seconds (30 minutes). The admin name is
        /// found through the app session's adminId, so both rows get the same new expiration.
        /// </summary>
        public void ExtendSessionTimeout(string sessionId)
        {            
            var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId) };
            const string sqlstatement = @"DECLARE @sessionPeriod int,
                                @adminName varchar(200);
                        SELECT @sessionPeriod = (SELECT ISNULL(sessionPeriod,1800) FROM siteParams); 
                        SELECT @adminName = (select adminName from adminIdTab where adminId = (select adminId from appSession where appsessionId=@sessionId));
                    UPDATE appSession SET sessionExpiration=DATEADD(second, @sessionPeriod, CURRENT_TIMESTAMP)
                        WHERE appSessionId=@sessionId; 
                    UPDATE administrators SET sessionExpiration=DATEADD(second, @sessionPeriod, CURRENT_TIMESTAMP)
                        WHERE adminName=@adminName;";

            ADOGateway.ExecuteNonQuery(sqlstatement, dbParameters);
        }

        /// <summary>
        /// Maps the web-service session to its app session, which also stamps lastactivity, and
        /// then extends that app session.
        /// </summary>
        public void ExtendWebServiceSessionTimeout(string sessionId)
        {
            var appSessionId = GetAppSessionIdFromWebServiceSession(sessionId);
            ExtendSessionTimeout(appSessionId);
        }

        /// <summary>
        /// Expires every app session of the admin by setting its expiration to now, deletes the
        /// web-service sessions linked to them, and then deletes the web-service session with the
        /// given id. Each statement is a separate call, so a failure partway leaves the earlier
        /// changes in place and returns Success false with the message.
        /// </summary>
        public ResultInfo ExpireAdminSession(string adminId, string sessionId)
        {
            var appdbParameters = new DbParameter[] { ADOGateway.CreateParameter("@adminId", DbType.String, adminId) };
            var wsdbParameters = new DbParameter[] { ADOGateway.CreateParameter("@adminId", DbType.String, adminId) };
            var sdbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId) };

            string appSessionQuery = "UPDATE [ksubscribers].[dbo].[appSession] SET sessionExpiration = GETDATE() WHERE adminId = @adminId;";
            string appwsSessionQuery = "DELETE ws FROM [ksubscribers].[dbo].[wsSession] as ws join [ksubscribers].[dbo].[appSession] as app on ws.AppSessionId = app.appSessionId where app.adminid = @adminId;";
            string wsSessionQuery = "DELETE FROM [ksubscribers].[dbo].[wsSession] where SessionId = @sessionId;";

            try
            {
                ADOGateway.ExecuteNonQuery(appSessionQuery, appdbParameters);
                ADOGateway.ExecuteNonQuery(appwsSessionQuery, wsdbParameters);
                ADOGateway.ExecuteNonQuery(wsSessionQuery, sdbParameters);
                return new ResultInfo
                {
                    Success = true
                };
            }
            catch (Exception e)
            {
                Logger.Error("ExpireSession - Failure.  Error:[{0}]", e.Message);
                return new ResultInfo
                {
                    Success = false,
                    LogMessage = e.Message
                };
            }


        }

        /// <summary>
        /// The UPDATE must run first: it finds the app session through the wsSession row, which the
        /// following DELETE removes.
        /// </summary>
        public ResultInfo ExpireSession(string sessionId)
        {
            var sdbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId) };
            var wsdbparams = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId) };

            string sqlstatement = "UPDATE a SET a.sessionExpiration = GETDATE() from ksubscribers.dbo.wsSession w join ksubscribers.dbo.appSession as a on w.AppSessionId = a.appSessionId WHERE SessionId = @sessionId;";
            string wssessionquery = "DELETE FROM [ksubscribers].[dbo].[wsSession] where SessionId = @sessionId;";

            try
            {
                ADOGateway.ExecuteNonQuery(sqlstatement, sdbParameters);
                ADOGateway.ExecuteNonQuery(wssessionquery, wsdbparams);
                return new ResultInfo
                {
                    Success = true
                };
            }
            catch (Exception e)
            {
                Logger.Error("ExpireSession - Failure.  Error:[{0}]", e.Message);
                return new ResultInfo
                {
                    Success = false,
                    LogMessage = e.Message
                };
            }

        }

        /// <summary>
        /// Returns the app session id linked to a web-service session id and records the time of
        /// this web-service activity.
        /// </summary>
        private string GetAppSessionIdFromWebServiceSession(string sessionId)
        {
            var dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId) };
            const string sqlStatement = "select appsessionid from wssession where sessionid=@sessionId";
            var appSessionId = ADOGateway.ExecuteScalarString(sqlStatement, dbParameters);

            // update when last webservice was performed
            dbParameters = new DbParameter[] { ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId) };
            const string updateQuery = "update wssession set lastactivity=getdate() where sessionid=@sessionId";
            ADOGateway.ExecuteNonQuery(updateQuery, dbParameters);

            return appSessionId;
        }

        /// <summary>
        /// Delegates to GetSessionInfo, which picks the lookup path from the size of the numeric
        /// id.
        /// </summary>
        public AdminSessionInfo GetWebServiceSessionInfo(string sessionId)
        {
            return GetSessionInfo(sessionId);
        }

        /// <summary>
        /// Ids up to int.MaxValue are looked up as app session ids, and larger ones as web-service
        /// session ids. Example: "12345" takes the appSession path, and "3000000000" the wsSession
        /// path. Only sessions whose expiration is still in the future match. A non-numeric id
        /// makes decimal.Parse throw, and that is not caught here.
        /// </summary>
        public AdminSessionInfo GetSessionInfo(string sessionId)
        {
            var queryResults = new DataTable();

            var sqlStatement = string.Empty;

            var dbParameters = new DbParameter[1];
            decimal numericSessionId = decimal.Parse(sessionId);

            if (numericSessionId <= int.MaxValue)
            {              
                // This path left-joins wsSession and maps a missing web-service session to 0. An
                // app session with several web-service sessions yields several rows, of which
                // First keeps one.
                dbParameters[0] = ADOGateway.CreateParameter("@sessionId", DbType.Int32, sessionId);
                sqlStatement = @"select a.adminid, a.partitionid, at.adminname, a.appSessionId, a.adminScopeFK,
                        ISNULL(ad.tzClientMinOffset, 0) as timezoneoffset, ISNULL(ws.sessionId, 0) as wsSessionId,
                        sc.ref as scopeName, ISNULL(ad.langid, 0) as langid, dbo.fn_CheckSuperRole(a.appsessionid) as ismasteradmin, 
                        isnull(gap.themeskinid, 1) as themeid
                        from appsession a
                        join adminidtab at ON at.adminid=a.adminid
                        join adminScope sc ON a.adminScopeFK=sc.id
                        left outer join admindefaults ad ON ad.adminname=at.adminname
                        left outer join wsSession ws ON ws.appSessionId=a.appsessionid
                        left outer join belnetia.appadmindefaults gap ON gap.adminid=a.adminid
                        where a.appsessionid=@sessionId
                        and a.sessionExpiration > CURRENT_TIMESTAMP";
            }
            else
            {
                dbParameters = new DbParameter[1];
                dbParameters[0] = ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId);
                sqlStatement = @"select a.adminid, a.partitionid, at.adminname, a.appSessionId, a.adminScopeFK,
                        ISNULL(ad.tzClientMinOffset, 0) as timezoneoffset, ws.sessionId as wsSessionId, 
                        sc.ref as scopeName, ISNULL(ad.langid, 0) as langid, dbo.fn_CheckSuperRole(a.appsessionid) as ismasteradmin,
                        isnull(gap.themeskinid, 1) as themeid
                        from wsSession ws
                        join appSession a ON a.appsessionId=ws.appSessionId
                        join adminidtab at ON at.adminid=a.adminid
                        join adminScope sc ON a.adminScopeFK=sc.id
                        left outer join admindefaults ad ON ad.adminname=at.adminname 
                        left outer join belnetia.appadmindefaults gap ON gap.adminid=a.adminid
                        where ws.sessionId=@sessionId
                        and a.sessionExpiration > CURRENT_TIMESTAMP";
            }
                queryResults = ADOGateway.FillDataTable(sqlStatement, dbParameters);


                if (queryResults.Rows.Count > 0)
                {
                    // IsMasterAdmin is true only when fn_CheckSuperRole returns 1. ThemeId
                    // defaults to 1 and LangId to 0 through the ISNULLs in the query.
                    var sessionInfo = queryResults.Rows.Cast<DataRow>().Select((DataRow row) => new AdminSessionInfo
                    {
                        AdminName = row["adminname"].ToString(),
                        AdminId = Convert.ToInt32(row["adminid"]),
                        SessionId = row["appSessionId"].ToString(),
                        PartitionId = Convert.ToDecimal(row["partitionid"]),
                        TimeZoneOffset = Convert.ToInt32(row["timezoneoffset"]),
                        WsSessionId = row["wsSessionId"].ToString(),
                        ScopeId = Convert.ToDecimal(row["adminScopeFK"]),
                        ScopeName = row["scopeName"].ToString(),
                        IsMasterAdmin = Convert.ToInt32(row["ismasteradmin"]) == 1,
                        LangId = Convert.ToInt32(row["langid"]),
                        ThemeId = Convert.ToInt32(row["themeId"])
                    }).First();

                    // The extension always uses the app session id, even when the lookup was made
                    // with a web-service id.
                    ExtendSessionTimeout(sessionInfo.SessionId);

                    return sessionInfo;
                }

                // SessionId "-1" marks a failed lookup; ValidateSession checks for it and returns
                // null.
                return new AdminSessionInfo
                {
                    AdminId = 0,
                    AdminName = "",
                    SessionId = "-1",
                    SessionInfo = string.Format("Authentication failure SessionId[{0}], please log back into application and try again.", sessionId)
                };
        }

        /// <summary>
        /// A missing cookie throws NullReferenceException on .Value, and a non-numeric value throws
        /// in GetSessionInfo. Both are caught and returned as the "-1" failure session.
        /// </summary>
        public AdminSessionInfo GetSessionInfo(HttpCookieCollection cookies)
        {
            try
            {
                var sessionId = cookies["sessionId"].Value;
                Logger.Debug("Session cookie read");
                return GetSessionInfo(sessionId);
            }
            catch (Exception e)
            {
                Logger.Debug(e.Message);
                return new AdminSessionInfo
                {
                    AdminId = 0,
                    AdminName = "",
                    SessionId = "-1",
                    SessionInfo = "Authentication failure invalid cookie, please log back into application and try again."
                };
            }
        }

        /// <summary>
        /// A sessionId of "0" means the id is read from the current request's sessionId cookie,
        /// which requires HttpContext.Current. The method returns null when there is no cookie,
        /// when the lookup fails, or when the session has expired, and logs methodName to show
        /// which caller failed.
        /// </summary>
        public AdminSessionInfo ValidateSession(string sessionId, string methodName)
        {
            AdminSessionInfo session = null;

            if (sessionId != "0")
            {
                session = GetSessionInfo(sessionId);
            }
            else
            {
                var cookie = HttpContext.Current.Request.Cookies["sessionId"];
                if (cookie != null)
                {
                    sessionId = cookie.Value;
                    session = GetSessionInfo(sessionId);
                }

            }


            if (session == null || session.SessionId == "-1")
            {
                Logger.Error("{0}-Authentication failure SessionId[{1}], please log back into application and try again.", methodName, sessionId);
                return null; //not validated.
            }

            return session; //validation succeeded
        }
    }
}
