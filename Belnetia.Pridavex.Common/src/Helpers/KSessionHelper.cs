/*
 * Authenticates admin requests from a numeric session id, taken directly or from the "sessionId"
 * cookie, by loading the matching unexpired appSession row with the admin's name, partition,
 * scope, language, time zone and theme. A successful lookup at once pushes the session's
 * expiration forward through ExtendSessionTimeout, so every validated call keeps the session
 * alive. GetSessionInfo catches its failures and returns an AdminSessionInfo whose SessionId is
 * "-1", and ValidateSessionInfo and ValidateSession test for it. The expire methods end sessions
 * by expiring appSession rows and deleting linked wsSession rows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Common.Helpers
{
    /// <summary>
    /// KSessionHelper
    /// This class is responsible for validating the active session associated with the current request. It 
    /// queries Pridavex's database in order to verify the session against the system populated values.
    /// Additionally, it extends the lifetime of the KSessionId timeout to extend a session lifetime.
    /// </summary>
    public class KSessionHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public KSessionHelper()
        {

        }

        /// <summary>
        /// Extends the session timeout based on the site params configuration. 
        /// </summary>
        /// <param name="sessionId"></param>
        public void ExtendSessionTimeout(string sessionId)
        {
            DbParameter[] parameters =
            {
                ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId)
            };

            // The session length is siteParams.sessionPeriod in seconds, or 1800 when that column
            // is null. Example: a period of 1800 sets both expirations to now plus 30 minutes. The
            // administrators row is found by the admin name looked up through the session's
            // adminId. Nothing is caught here, so a database error reaches the caller.
            ADOGateway.ExecuteNonQuery(@"DECLARE @sessionPeriod int,
                                @adminName varchar(200);
                        SELECT @sessionPeriod = (SELECT ISNULL(sessionPeriod,1800) FROM siteParams); 
                        SELECT @adminName = (select adminName from adminIdTab where adminId = (select adminId from appSession where appsessionId=@sessionId));
                    UPDATE appSession SET sessionExpiration=DATEADD(second, @sessionPeriod, CURRENT_TIMESTAMP)
                        WHERE appSessionId=@sessionId; 
                    UPDATE administrators SET sessionExpiration=DATEADD(second, @sessionPeriod, CURRENT_TIMESTAMP)
                        WHERE adminName=@adminName;", parameters);
        }

        /// <summary>
        /// Wrapper method that does a lookup to retrieve the associated AppSessionId param from wsSession table for 
        /// the given webServiceSessionId that is to be passed in. 
        /// </summary>
        /// <param name="sessionId"></param>
        public void ExtendWebServiceSessionTimeout(string sessionId)
        {
            // The wsSession lookup also stamps lastactivity, so one call both refreshes the web
            // service session and extends the app session it belongs to.
            var appSessionId = GetAppSessionIdFromWebServiceSession(sessionId);
            ExtendSessionTimeout(appSessionId);
        }

        /// <summary>
        /// Ends every session of an admin, not just one. All of the admin's appSession rows are
        /// expired, then all wsSession rows tied to them are deleted, and last the wsSession row
        /// with the given id is deleted by session id alone. The statements run one after another,
        /// so a failure stops the remaining ones without undoing the earlier ones.
        /// </summary>
        public ResultInfo ExpireAdminSession(string adminId, string sessionId)
        {
            DbParameter[] parameters =
            {
                ADOGateway.CreateParameter("@adminId", DbType.String, adminId)
            };

            // Each statement gets its own parameter array, so no DbParameter object is passed to
            // two commands.
            DbParameter[] parameters1 =
            {
                ADOGateway.CreateParameter("@adminId", DbType.String, adminId)
            };

            DbParameter[] parameters2 =
            {
                ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId)
            };

            var query = "UPDATE [ksubscribers].[dbo].[appSession] SET sessionExpiration = GETDATE() WHERE adminId = @adminId;";
            var wsQuery = "DELETE ws FROM [ksubscribers].[dbo].[wsSession] as ws join [ksubscribers].[dbo].[appSession] as app on ws.AppSessionId = app.appSessionId where app.adminid = @adminId;";
            var wsQuery2 = "DELETE FROM [ksubscribers].[dbo].[wsSession] where SessionId = @sessionId;";
            try
            {
                ADOGateway.ExecuteNonQuery(query, parameters);

                ADOGateway.ExecuteNonQuery(wsQuery, parameters1);

                ADOGateway.ExecuteNonQuery(wsQuery2, parameters2);

                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception e)
            {
                Logger.Error("ExpireSession - Failure.  Error:[{0}]", e.Message);
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Ends one web service session: first the appSession linked to it is expired, then the
        /// wsSession row is deleted. The order matters because the update finds the appSession
        /// through the wsSession row; deleting first would leave the app session active.
        /// </summary>
        public ResultInfo ExpireSession(string sessionId)
        {
            DbParameter[] parameters =
            {
                ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId)
            };

            DbParameter[] parameters1 =
            {
                ADOGateway.CreateParameter("@sessionId", DbType.String, sessionId)
            };

            var query = "UPDATE a SET a.sessionExpiration = GETDATE() from ksubscribers.dbo.wsSession w join ksubscribers.dbo.appSession as a on w.AppSessionId = a.appSessionId WHERE SessionId = @sessionId;";
            var wsQuery = "DELETE FROM [ksubscribers].[dbo].[wsSession] where SessionId = @sessionId;";

            try
            {
                ADOGateway.ExecuteNonQuery(query, parameters);

                ADOGateway.ExecuteNonQuery(wsQuery, parameters1);
                return new ResultInfo()
                {
                    Success = true
                };
            }
            catch (Exception e)
            {
                Logger.Error("ExpireSession - Failure.  Error:[{0}]", e.Message);
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = e.Message
                };
            }
        }
    

        #region PRIVATE METHODS

        /// <summary>
        /// Does a query to Kasaya db to retrieve the associated AppSessionId based on the sessionId of the current web session.
        /// Updates the lastActivity on the wsSession table with the current date.
        /// </summary>
        private string GetAppSessionIdFromWebServiceSession(string sessionId)
        {
            // Nothing is caught here, so query or conversion errors reach
            // ExtendWebServiceSessionTimeout and its caller.
            DbParameter[] parameters =
            {
                ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId)
            };
            
            var appSessionId = ADOGateway.ExecuteScalarString("select appsessionid from wssession where sessionid=@sessionId", parameters);

            // A new parameter array is built for the update rather than reusing the one bound to
            // the select.
            parameters = new[] {
                    ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId)
                };

            ADOGateway.ExecuteNonQuery("update wssession set lastactivity=getdate() where sessionid=@sessionId", parameters);

            return appSessionId;
        }
        #endregion

        public AdminSessionInfo GetCookieSessionInfo(string sessionId)
        {
            // The id "0" means no explicit id was given, so the id is read from the current
            // request's "sessionId" cookie through HttpContext.Current; any other value is looked
            // up directly.
            if (sessionId == "0")
            {
                return GetSessionInfo(HttpContext.Current.Request.Cookies);
                
            }
            else
            {
                return GetSessionInfo(sessionId);
            }
        }

        /// <summary>
        /// Same lookup as GetSessionInfo(string), where an id above int.MaxValue is treated as a
        /// web service session id.
        /// </summary>
        public AdminSessionInfo GetWebServiceSessionInfo(string sessionId)
        {
            return GetSessionInfo(sessionId);
        }

        /// <summary>
        /// Validates the main session and subsequent web services sessions for larger kpage orchestrator transactions
        /// based on the pridavex session id and if applicable the web service session which will return AdminSessionInfo object.
        /// </summary>
        public AdminSessionInfo GetSessionInfo(string sessionId)
        {
            try
            {
                string sessionQuery = "";

                // If decimal.Parse fails on a null or non-numeric id, the catch turns that into
                // the failure result. Example: "123456" is at most 2147483647 and selects the
                // appSession query, while "3000000000" exceeds int.MaxValue and selects the
                // wsSession query.
                DbParameter[] parameters = new DbParameter[1];
                // Set query based on the range of the session id given. Both queries only accept a session
                // whose expiration is still ahead, so one ended by logout or by timeout yields no row.
                if (decimal.Parse(sessionId) <= int.MaxValue)
                {
                    parameters[0] = ADOGateway.CreateParameter("@sessionId", DbType.Int32, sessionId);

                    // Starting from appSession, the left join to wsSession yields wsSessionId 0
                    // when the app session has no web service session. When it has several,
                    // several rows come back and only the first is used.
                    sessionQuery = @"select a.adminid, a.partitionid, at.adminname, a.appSessionId, a.adminScopeFK,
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
                    parameters = new DbParameter[1];
                    parameters[0] = ADOGateway.CreateParameter("@sessionId", DbType.Decimal, sessionId);

                    // Starting from wsSession means the web service session must exist, so
                    // wsSessionId is always set. appSessionId in the result is the linked app
                    // session, not the id passed in.
                    sessionQuery = @"select a.adminid, a.partitionid, at.adminname, a.appSessionId, a.adminScopeFK,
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

                DataTable dt = ADOGateway.FillDataTable(sessionQuery, parameters);

                if (dt.Rows.Count > 0)
                {
                    // First keeps one mapped row. SessionId always comes from the appSessionId
                    // column, so on both paths ExtendSessionTimeout below receives an app session
                    // id.
                    AdminSessionInfo info = dt.Rows.Cast<DataRow>().Select(row => new AdminSessionInfo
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
                    
                    // This runs inside the try, so if extending the expiration fails, the caught
                    // exception turns a valid session into the "-1" failure result.
                    this.ExtendSessionTimeout(info.SessionId);
                    return info;
                }
                else
                {
                    Logger.Debug("{0}-Authentication failure SessionId[{1}], please log back into application and try again.", MethodBase.GetCurrentMethod().Name, sessionId);
                    // SessionId "-1" is the failure marker tested by ValidateSessionInfo and
                    // ValidateSession; SessionInfo carries the message text.
                    return new AdminSessionInfo() { AdminId = 0, AdminName = "", SessionId = "-1", SessionInfo = $"Authentication failure SessionId[{sessionId}], please log back into application and try again." };
                }
            }
            catch (Exception e)
            {
                Logger.Error("{0}-Authentication failure SessionId[{1}], please log back into application and try again.", MethodBase.GetCurrentMethod().Name, e.Message);
                return new AdminSessionInfo() { AdminId = 0, AdminName = "", SessionId = "-1", SessionInfo = "Authentication failure invalid cookie, please log back into application and try again." };
            }
        }

        public AdminSessionInfo GetSessionInfo(HttpCookieCollection cookies)
        {
            try
            {
                // A missing cookie makes the indexer return null, and reading Value then throws
                // into the catch, which returns the "-1" failure object.
                var sessionId = cookies["sessionId"].Value;
                Logger.Debug("Session cookie found.");
                return GetSessionInfo(sessionId);
            }
            catch (Exception e)
            {
                Logger.Error("{0}-Authentication failure SessionId[{1}], please log back into application and try again.", MethodBase.GetCurrentMethod().Name, e.Message);
                return new AdminSessionInfo() { AdminId = 0, AdminName = "", SessionId = "-1", SessionInfo = "Authentication failure invalid cookie, please log back into application and try again." };
            }
        }

        /// <summary>
        /// Checks only the object, not the database: null or SessionId "-1" fails with a message in
        /// LogMessage, and anything else succeeds.
        /// </summary>
        public ResultInfo ValidateSessionInfo(AdminSessionInfo userInfo)
        {
            try
            {
                if (userInfo == null)
                {
                    var msg = $"{MethodBase.GetCurrentMethod().Name}- Invalid Session - object Null";
                    Logger.Debug(msg);
                    return new ResultInfo() { Success = false, LogMessage = msg };
                }
                if (userInfo.SessionId == "-1")
                {
                    var msg = $"{MethodBase.GetCurrentMethod().Name}- Invalid Session: [{userInfo.SessionInfo}]";
                    Logger.Debug(msg);
                    return new ResultInfo() { Success = false, LogMessage = msg };
                }
                return new ResultInfo() { Success = true };
            }
            catch (Exception e)
            {
                var msg = $"{MethodBase.GetCurrentMethod().Name}- Invalid Session: [{userInfo.SessionInfo}]: Error [{e.Message}]";
                Logger.Debug(msg);
                return new ResultInfo() { Success = false, LogMessage = msg };
            }            
        }

        /// <summary>
        /// For "0" the id is read from the request cookie, and with no cookie no lookup happens.
        /// Unlike GetSessionInfo, every failure here returns null rather than the "-1" object, so
        /// callers must test for null.
        /// </summary>
        public AdminSessionInfo ValidateSession(string sessionId, string methodName)
        {
            // Validate Session //
            AdminSessionInfo userSessionInfo = null;

            if (sessionId != "0")
            {
                userSessionInfo = GetSessionInfo(sessionId);
            }
            else
            {
                var sessionCookie = HttpContext.Current.Request.Cookies["sessionId"];
                // if cookie exists
                if (sessionCookie != null)
                {
                    sessionId = sessionCookie.Value;
                    // connect to sql db to verify session if active. also extends sql sessionexpiration
                    userSessionInfo = GetSessionInfo(sessionId);
                }
            }

            if (userSessionInfo == null || userSessionInfo.SessionId == "-1")
            {
                Logger.Error("{0}-Authentication failure SessionId[{1}], please log back into application and try again.", methodName, sessionId);
                return null;
            }

            return userSessionInfo;
        }
    }
}
