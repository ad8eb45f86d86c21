/*
 * Reads the saved filter selection for one admin from the belnetia.rSession table and turns it
 * into an RSession. If no row exists, it builds a default session from the caller's session info.
 * Any exception is logged and returned as an RSession with AdminId -1, so callers must check that
 * value instead of catching.
 */
using System;
using System.Data;
using System.Data.Common;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common.Models;


namespace Belnetia.Pridavex.Data
{
    public class RSessionHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static RSession GetRSession(AdminSessionInfo userInfo, int adminId)
        {
            // ISNULL turns missing group and view ids into 0, so Convert.ToDecimal never sees
            // DBNull for filterViewId; filterName and sessionId have no such guard.
            const string sqlText = "SELECT ISNULL(filterGroupId, 0) as filterGroupId, ISNULL(filterViewId,0) as filterViewId, filterName, sessionId FROM belnetia.rSession WHERE adminId = @adminId";
            DbParameter[] parameters = new DbParameter[]
            {
                ADOGateway.CreateParameter("@adminId",DbType.Int32,adminId),
            };
            try
            {
                DataTable filters = ADOGateway.FillDataTable(sqlText, parameters);
                // The default session takes AdminId from userInfo rather than the adminId
                // argument.
                if (filters.Rows.Count < 1)
                {
                    return new RSession
                    {
                        AdminId = userInfo.AdminId,
                        FilterGroupId = "0",
                        FilterViewId = 0M,
                        FilterName = "",
                        SessionId = Convert.ToInt32(userInfo.SessionId)
                    };
                }
                // Only the first row is read if several match.
                return new RSession
                {
                    AdminId = adminId,
                    FilterGroupId = filters.Rows[0]["filterGroupId"].ToString(),
                    FilterViewId = Convert.ToDecimal(filters.Rows[0]["filterViewId"]),
                    FilterName = filters.Rows[0]["filterName"].ToString(),
                    SessionId = Convert.ToInt32(filters.Rows[0]["sessionId"])
                };
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}] - Failed to get RSession variables: Admin[{1}]; Error:[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, userInfo.AdminId, ex.Message);
                return new RSession { AdminId = -1 };
            }
        }
    }
}
