/*
 * Keeps one rSession row per admin holding the admin's current filter name, filter group, filter
 * view and session id. GetRSession reads that row. When none exists, it calls SetRSession to
 * create a blank one and returns the same blank values, so later reads find a row. SetRSession
 * upserts with a MERGE keyed on adminId alone. Read errors propagate to the caller, while write
 * errors come back in a ResultInfo and are not logged.
 */
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using System;
using System.Data.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Common.Helpers
{
        /// <summary>
        /// Holds no instance state; both methods are static.
        /// </summary>
        public class KRsessionHelper
        {
                private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

                /// <summary>
                /// Only the first returned row is read. When no row exists, the returned SessionId
                /// comes from Convert.ToInt32(userInfo.SessionId), so a non-numeric session string
                /// throws out of this method.
                /// </summary>
                public static Models.RSession GetRSession(AdminSessionInfo userInfo, int adminId)
                {
                        // ISNULL maps missing group, view and session ids to 0, so the conversions
                        // below never see DBNull for those columns. filterName is not wrapped and
                        // can still be null, which reads as "".
                        string query = @"SELECT ISNULL(filterGroupId, 0) as filterGroupId, ISNULL(filterViewId,0) as filterViewId, filterName, ISNULL(sessionId, 0) as sessionId FROM belnetia.rSession WHERE adminId = @adminId";

                        DbParameter[] parameters =
                        {
                                     ADOGateway.CreateParameter("@adminId", System.Data.DbType.Decimal, adminId)
                };

                        try
                        {
                                var dt = ADOGateway.FillDataTable(query, parameters);
                                if (dt.Rows.Count < 1)
                                {
                                        // The blank row is written for the adminId argument, with
                                        // userInfo's session. The result of the write is ignored.
                                        SetRSession(new AdminSessionInfo { AdminId = adminId, SessionId = userInfo.SessionId }, "", "0", 0);
                                        return new RSession
                                        {
                                                AdminId = adminId,
                                                FilterGroupId = "0",
                                                FilterViewId = 0,
                                                FilterName = "",
                                                SessionId = Convert.ToInt32(userInfo.SessionId)
                                        };                                        
                                }
                                return new RSession
                                {
                                        AdminId = adminId,
                                        FilterGroupId = dt.Rows[0]["filterGroupId"].ToString(),
                                        FilterViewId = Convert.ToDecimal(dt.Rows[0]["filterViewId"]),
                                        FilterName = dt.Rows[0]["filterName"].ToString(),
                                        SessionId = Convert.ToInt32(dt.Rows[0]["sessionId"])
                                };
                        }
                        catch (Exception)
                        {

                                // The bare throw keeps the original stack trace, so callers must
                                // handle database and conversion errors themselves. SetRSession
                                // differs: it turns query errors into a failed ResultInfo.
                                throw;
                        }
                }

                /// <summary>
                /// A null or empty name becomes "" and a null or empty groupId becomes "0" before
                /// binding, so SetRSession(info) writes a cleared filter. Example:
                /// SetRSession(info, null, "", 5) stores name "", group 0 and view 5 for
                /// info.AdminId with info.SessionId.
                /// </summary>
                public static ResultInfo SetRSession(AdminSessionInfo userInfo, string name = "",  string groupId = "0", decimal viewId = 0)
                {
                        if (string.IsNullOrEmpty(name))
                        {
                                name = string.Empty;
                        }

                        if (string.IsNullOrEmpty(groupId))
                        {
                                groupId = "0";
                        }

                        DbParameter[] parameters =
                        {
                                     ADOGateway.CreateParameter("@name", System.Data.DbType.String, name),
                                     ADOGateway.CreateParameter("@groupId", System.Data.DbType.Decimal, groupId),
                                     ADOGateway.CreateParameter("@viewId", System.Data.DbType.Decimal, viewId),
                                     ADOGateway.CreateParameter("@sessionId", System.Data.DbType.Decimal, userInfo.SessionId),
                                     ADOGateway.CreateParameter("@adminId", System.Data.DbType.Decimal, userInfo.AdminId)
                };
                        
                        // The MERGE matches on adminId only, so through this statement each admin
                        // keeps at most one row. Every call replaces session id, name, group and
                        // view together, so passing the defaults wipes earlier filter values.
                        // OUTPUT $action reports which branch ran, but the result of
                        // ExecuteNonQuery is not read here.
                        string query = @"MERGE belnetia.rSession AS Target
                        USING (SELECT @name as name, @groupId as groupId, @viewId as viewId, @sessionId as sessionId, @adminId as adminId) AS Source
                        ON (Target.adminId = Source.adminId)
                        WHEN MATCHED THEN
                            UPDATE SET Target.SessionId = Source.sessionId, Target.FilterName = Source.name, Target.FilterGroupId = Source.groupId,
                                    Target.FilterViewId = Source.viewId
                        WHEN NOT MATCHED BY TARGET THEN
                            INSERT (AdminId, SessionId, filterName, filterGroupId, filterViewId)
                            VALUES (Source.adminId, Source.sessionId, Source.name, Source.groupId, Source.viewId)
                        OUTPUT $action;";

                        try
                        {

                                ADOGateway.ExecuteNonQuery(query, parameters);
                                return new ResultInfo
                                {
                                        Success = true
                                };

                        }
                        catch (Exception e)
                        {
                                // On failure the SQL text goes into LogMessage and the exception
                                // message into UserMessage; nothing is logged here.
                                return new ResultInfo
                                {
                                        Success = false,
                                        LogMessage = query,
                                        UserMessage = e.Message
                                };
                        }
                }
        }
}
