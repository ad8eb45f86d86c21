/*
 * Reads application session data and admin rights from the database through ADOGateway.
 * GetAppSession maps a single appSession row into an AppSession. GetMachineFilterWhere uses that
 * AppSession's view and filter fields to extend a caller's SQL. GetFunctionAccess answers whether
 * the admin group behind a session id may use a given function in a partition, and it logs any
 * failure and returns false.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Common
{
    public class SessionHelper
    {
        #region Private Members

        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion Private Members

        #region Public Members

        public SessionHelper()
        {
        }

        /// <summary>
        /// Loads one session by id with its admin name, scope reference and language. Single throws
        /// when the joins yield no row, for example with no adminDefaults row for the admin name,
        /// because that join is inner, and also when they yield more than one row.
        /// </summary>
        public AppSession GetAppSession(decimal appSessionId)
        {
            DbParameter[] param = new DbParameter[1];
            param[0] = ADOGateway.CreateParameter("@sessionId", DbType.Decimal, appSessionId);
            // isnull turns missing machine and group filters into empty strings, which
            // GetMachineFilterWhere relies on when it reads their Length, and a null language
            // falls back to 1. Other columns go through ToString before Convert, so a NULL there
            // becomes "" and throws FormatException.
            return ADOGateway.FillDataTable(@"
                SELECT  s.appSessionId, s.adminId, adt.adminName,
                        isnull(s.machineIdFil, '') as machineIdFil, 
                        isnull(s.groupIdFil, '') as groupIdFil, 
                        s.adminGroupId, s.adminScopeFK, s.startRow, s.rowPerPage,
                        a.ref as adminScopeRef, s.partitionId, s.activeViewId, isnull(adf.langid, 1) as langid from appSession s
                        JOIN adminScope a ON s.adminScopeFK=a.id
						JOIN adminIdTab adt ON adt.adminId=s.adminId
                        JOIN adminDefaults adf ON adf.adminName=adt.adminName
                        where s.appsessionId=@sessionId", param)
                         .Rows.Cast<DataRow>().Select(row =>
                         {
                             return new AppSession
                             {
                                 AdminId = Convert.ToInt32(row["adminId"].ToString()),
                                 AppSessionId = Convert.ToDecimal(row["appSessionId"].ToString()),
                                 MachineIdFilter = row["machineIdFil"].ToString(),
                                 PartitionId = Convert.ToDecimal(row["partitionId"].ToString()),
                                 ScopeId = Convert.ToDecimal(row["adminScopeFK"].ToString()),
                                 ScopeName = row["adminScopeRef"].ToString(),
                                 GroupIdFilter = row["groupIdFil"].ToString(),
                                 AdminGroupId = Convert.ToDecimal(row["adminGroupId"].ToString()),
                                 ViewIdFilter = Convert.ToDecimal(row["activeViewId"].ToString()),
                                 StartRow = Convert.ToInt32(row["startRow"].ToString()),
                                 RowsPerPage = Convert.ToInt32(row["rowPerPage"].ToString()),
                                 LangId = Convert.ToInt32(row["langid"]),
                                 AdminName = row["adminName"].ToString()
                             };
                         }).Single();
        }

        public string GetMachineFilterWhere(AppSession appSession, string sql)
        {
            var where = new StringBuilder();

            if (!(appSession.ViewIdFilter > 0))
            {
                // Builds a prefix match: '*' becomes '%' and a '%' is appended, so the filter
                // "srv*" yields like 'srv%%'. Single quotes are doubled so the value stays inside
                // the literal.
                if (appSession.MachineIdFilter.Length > 0)
                    where.Append(string.Format(" mt.displayname like '{0}%'", appSession.MachineIdFilter.Replace("*", "%").Replace("'", "''")));
                // Matches machines whose group name begins with the filter followed by a dot,
                // within the given partition.
                if (appSession.GroupIdFilter.Length > 0)
                {
                    var op = "";
                    // AND is needed only when the machine-name condition came first.
                    if (where.Length > 0)
                        op = " AND ";
                    where.Append(string.Format(" {0} mt.machGroupGuid IN (select machGroupGuid from machGroup where partitionId=@partitionId and groupName LIKE N'{1}.%')", op, appSession.GroupIdFilter.Replace("'", "''")));
                }
            }
            if (where.Length > 0)
            {
                // The check is case-sensitive and needs spaces on both sides, so " where " or a
                // WHERE at the very start is not found and a second WHERE is appended.
                if (sql.IndexOf(" WHERE ") > -1)
                    sql = sql + " AND " + where.ToString();
                else
                    sql = sql + " WHERE " + where.ToString();
            }
            return sql;
        }

        /// <summary>
        /// Returns true when the session's admin group has a role row for this function and
        /// partition with no matching FuncAccess row. A non-numeric sessionId throws inside the try
        /// and so returns false after logging.
        /// </summary>
        public bool GetFunctionAccess(string sessionId, int funcListId, decimal partitionId)
        {
            try
            {
                var param = new DbParameter[3];
                param[0] = ADOGateway.CreateParameter("@sessionId", DbType.Decimal, Convert.ToDecimal(sessionId));
                param[1] = ADOGateway.CreateParameter("@funcListId", DbType.Int64, funcListId);
                param[2] = ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId);
                var funcRolesTable = "dbo.vdb_FuncRoleTypeAccessNew";
                // Partitions above 1 read the tenant view, while partition 1 and lower read the
                // dbo view.
                if (partitionId > 1) funcRolesTable = "vdb_FuncRoleTypeTenantAccessNew";
                // The LEFT JOIN with ISNULL(fa.id,'') = '' keeps only role rows without a matching
                // FuncAccess entry, so such an entry for the group and function takes access away.
                return ADOGateway.ExecuteScalarInt(
                    string.Format(
                        @"select count(funcListId) from {0} rt 
                            LEFT JOIN dbo.FuncAccess fa ON (rt.roleId = fa.adminGroupId AND rt.funcListId = fa.id) 
                            where rt.roleId = (select admingroupid from appSession where appSessionId=@sessionId)
                            AND ISNULL(fa.id,'') = '' AND rt.funcListId=@funcListId and rt.partitionId=@partitionId", funcRolesTable),
                    param) > 0;
            }
            catch (Exception e)
            {
                Logger.Error("GetFunctionAccess - Failure.  SessionId[{0}], FuncListId[{1}], Error:[{2}]",
                    sessionId, funcListId, e.Message);
                return false;
            }
        }
    }

    #endregion Public Members
}
