/*
 * Builds SQL text and its parameters for listing agent machines in a partition and scope, and
 * returns them as a QueryObject for the caller to run. Select returns full rows with label, IP and
 * client-status columns. SelectMin and SelectBelnetiaFiltered return only agent ids;
 * SelectBelnetiaFiltered also limits them to machines with a client row that meets an extra
 * condition. All three share the scope join, the view join from GetFilterFromSql and the group and
 * name conditions from GetFilterWhereSql. Any exception while building is logged and returned as
 * null, so callers must check for null before executing.
 */
using System;
using Pridavex.Commons.DataAccess;
using Pridavex.Commons.DataAccess.ADO;
using System.Data.Common;
using System.Linq;

namespace Belnetia.Pridavex.Data.SqlQueries
{
    public class ClientQueryHelper 
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The client and client-status joins are outer joins, so machines with no client row still
        /// appear, and the isnull calls turn their missing values into 0 or an empty string.
        /// </summary>
        public static QueryObject Select(string name, decimal view, string group, decimal partitionId, string scopeName)
        {
            try
            {
                // The name pattern turns each '*' into a SQL wildcard and adds a trailing one, so
                // "web*01" becomes "web%01%". A null name becomes just "%", but in that case
                // GetFilterWhereSql adds no name condition.
                DbParameter[] dbParams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@displayName", System.Data.DbType.String, name?.Replace('*', '%') + "%"),
                    ADOGateway.CreateParameter("@partitionId", System.Data.DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@scopeName", System.Data.DbType.String, scopeName),
                    ADOGateway.CreateParameter("@GroupId", System.Data.DbType.String, group),
                };
                // Slot {0} takes the optional view join and slot {1} takes the group and name
                // conditions. The scope function keeps only machines in @scopeName, and rows whose
                // online value is 199 are left out.
                string sql = String.Format(@"
                    SELECT mt.agentGuid as id, albl.displayName, albl.online, albl.currentlogin,
                        ip.computername, ip.ipaddress, ip.macaddr, ip.ostype, ip.osinfo,
                        isnull(wr.statusid, 0) as wrstatusid, wr.installdate, isnull(wr.threatcount, 0) as threatcount,
                        isnull(wr.status, '') as wrstatus,
                        cs.hostname, isnull(cs.attentionrequired, 0) as attentionrequired, isnull(cs.infected, 0) as infected, 
                        isnull(cs.managed, 0) as managed, cs.eventdate, cs.expirationdate,
                        isnull(cs.isexpired, 0) as isexpired, isnull(cs.threatsremoved, 0) as threatsremoved, 
                        isnull(cs.lastthreatseen, 0) as lastthreatseen,
                        isnull(cs.latestthreat, '') as latestthreat,
                        cs.updatetime as lastseendate, cs.lastscan as lastscandate,
                        isnull(cs.datastatus, 0) as datastatus, cs.PolicyId, cs.PolicyName
                      from machNameTab mt 
                      JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                      JOIN useripinfo ip ON ip.agentguid=mt.agentguid
                      LEFT OUTER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                      LEFT OUTER JOIN belnetia.clientstatus cs on cs.clientid=wr.id
                      INNER JOIN dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid
                      {0} WHERE mt.partitionId=@partitionId and albl.online != 199 {1} 
                  ", GetFilterFromSql(view), GetFilterWhereSql(group, name));

                return new QueryObject()
                {
                    Query = sql,
                    DbParameters = dbParams
                };
            }
            catch (Exception exc)
            {
                // A parse failure in GetFilterWhereSql, such as a non-numeric group id, ends up
                // here, so the caller gets null instead of an exception.
                Logger.Error("[{0}] - Failed Error: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                return null;
            }
        }
        
        /// <summary>
        /// contains filtersto be applied in SQL
        /// </summary>
        /// <param name="wrFilter">this is the additional filter condition that would be appended to the wrcondition variable that is used after joining belnetia.client tables</param>
        public static QueryObject SelectBelnetiaFiltered(string name, decimal view, string group, decimal partitionId, string scopeName, string wrFilter = "")
        {
            try
            {
                DbParameter[] dbParams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@displayName", System.Data.DbType.String, name?.Replace('*', '%') + "%"),
                    ADOGateway.CreateParameter("@partitionId", System.Data.DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@scopeName", System.Data.DbType.String, scopeName),
                    ADOGateway.CreateParameter("@GroupId", System.Data.DbType.String, group),
                };

                //Is there a condition that can be appended to WR?
                var wrCondition = !string.IsNullOrEmpty(wrFilter) ? " and wr." + wrFilter + " " : "";

                // The client join here is an inner join, so only machines with a belnetia.clients
                // row are returned. wrCondition is appended to that join's ON clause: for example,
                // wrFilter "statusid = 3" gives "ON wr.id=mt.agentguid and wr.statusid = 3".
                string sql = @"SELECT mt.agentGuid as id
                      from machNameTab mt 
                      JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                      JOIN belnetia.clients wr ON wr.id=mt.agentguid " + wrCondition + @"
                       INNER JOIN dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid
                      " + GetFilterFromSql(view) + " WHERE mt.partitionId=@partitionId and albl.online != 199 " + GetFilterWhereSql(group, name);

                return new QueryObject()
                {
                    Query = sql,
                    DbParameters = dbParams
                };
            }
            catch (Exception exc)
            {
                Logger.Error("[{0}] - Failed Error: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Applies the same filters as Select but returns only agent ids; the client join stays a
        /// left outer join, so machines without a client row are still included.
        /// </summary>
        public static QueryObject SelectMin(string name, decimal view, string group, decimal partitionId, string scopeName)
        {
            try
            {
                DbParameter[] dbParams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@displayName", System.Data.DbType.String, name?.Replace('*', '%') + "%"),
                    ADOGateway.CreateParameter("@partitionId", System.Data.DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@scopeName", System.Data.DbType.String, scopeName),
                    ADOGateway.CreateParameter("@GroupId", System.Data.DbType.String, group),
                };
                string sql = String.Format(@"
                    SELECT mt.agentGuid as id
                      from machNameTab mt 
                      JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                      LEFT OUTER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                       INNER JOIN dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid
                      {0} WHERE mt.partitionId=@partitionId and albl.online != 199 {1} 
                  ", GetFilterFromSql(view), GetFilterWhereSql(group, name));

                return new QueryObject()
                {
                    Query = sql,
                    DbParameters = dbParams
                };
            }
            catch (Exception exc)
            {
                Logger.Error("[{0}] - Failed Error: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                return null;
            }
        }



        /// <summary>
        /// Adds an inner join to the per-view function named after the view number, so view 12
        /// joins dbo.fvFilterView12 and keeps only the machines it returns. A view of zero or less
        /// adds nothing.
        /// </summary>
        static string GetFilterFromSql(decimal view)
        {
            string condition = "";
            if (view > 0)
            {
                condition += String.Format(" INNER JOIN dbo.fvFilterView{0} v on v.agentGuid = mt.agentGuid", view);
            }
            return condition;
        }

        /// <summary>
        /// A null name returns no condition at all, which also skips the group filter. Otherwise
        /// group is read as comma-separated decimal ids, and decimal.Parse throws on any
        /// non-numeric entry.
        /// </summary>
        static string GetFilterWhereSql(string group, string name)
        {
            string condition = "";

            //If name is null, its the refresh call
            if (name == null) return condition;

            decimal[] groupIds = new decimal[0];
            if (!String.IsNullOrEmpty(group))
            {
                groupIds = Array.ConvertAll(group.Split(','), decimal.Parse);
            }

            // Only the first id decides whether the group filter applies. "5,7" keeps machines
            // whose group has orgFK 5 or 7 or is returned by fn_GetChildMachGroups('5,7'), while
            // "0,7" applies no group filter.
            if (groupIds.Length > 0 && groupIds[0] > 0)
            {
                // The sanitized group string is written into the SQL text twice: once as the IN
                // list and once as the quoted argument to fn_GetChildMachGroups.
                condition += String.Format(" AND (mt.machGroupGuid in (select mg.machGroupGuid from dbo.machGroup mg where mg.orgFK in ({0})) " +
                                        "OR mt.machGroupGuid in (select machGroupGuid FROM [dbo].[fn_GetChildMachGroups]('{0}'))) ", Belnetia.Pridavex.Common.SqlUtility.SqlSanitize(group));
                if (name.Length > 0)
                {
                    condition += " AND mt.displayName like @displayName ";
                }
            }
            else
            {
                // With or without a group filter, an empty name adds no name condition, and a
                // non-empty one matches displayName against the @displayName pattern.
                if (name.Length > 0)
                {
                    condition += " AND mt.displayName like @displayName ";
                }
            }
            return condition;
        }

        /// <summary>
        /// Pairs the SQL text with the parameters it uses; nothing in this class executes it.
        /// </summary>
        public class QueryObject
        {
            public string Query { get; set; }
            public DbParameter[] DbParameters { get; set; }
        }
    }
}
