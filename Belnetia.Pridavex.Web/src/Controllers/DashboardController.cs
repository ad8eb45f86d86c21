/*
 * Serves dashboard figures to a Web API client. It runs SQL through ADOGateway against the
 * dashboard stats, client status and machine tables, and joins every query to
 * fn_GetScopedMachGroupsForFilter using the session's partition id and scope name. Each action
 * first resolves the caller's AdminSessionInfo through KSessionHelper and returns an empty result
 * or zero when the resolved SessionId is "-1". A groupId above zero narrows a query to one machine
 * group, or, when type is "o", to every group whose orgFK equals groupId. GetQuickCharts calls the
 * other helpers in turn and combines their counts, percentages and 14-point series into one
 * DashboardStatsMiniResult.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Data;
using System.Data.SqlClient;
using NLog;

using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Enums;
using Belnetia.Pridavex.Common;
using Pridavex.Commons.DataAccess.ADO;
using System.Data.Common;

namespace Belnetia.Pridavex.Web.Controllers
{
    public class DashboardController : ApiController
    {
        /// <summary>
        /// Session helper used by every action of this controller instance. GetStatsDataForChart
        /// and GetQuickCharts call GetSessionInfo, while the two threat counters call
        /// GetCookieSessionInfo.
        /// </summary>
        private readonly KSessionHelper _sh = new KSessionHelper();
        /// <summary>
        /// One static logger for the class. A session failure is written here at Error level, and
        /// the caller only sees an empty or zero result.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #region + Get All Active PC Summary Stats +

        /// <summary>        
        /// Gets the total numbers for the unique stats but by top number of entries.
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        private int GetTopStatsTotals(AdminSessionInfo userInfo, string groupId, string type, int statId)
        {
            // @groupId is bound even though the unfiltered query never references it, so this one
            // array serves both SQL variants built below.
            DbParameter[] dbparams =
            {
                ADOGateway.CreateParameter("@dashId", DbType.Int32, statId),
                ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId), 
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
            };

            // Unfiltered case: sums values per eventtime across every scoped group of the
            // partition, keeps the 14 most recent eventtimes, then adds those 14 sums into one
            // total. Example: if only three eventtimes exist, with sums 5, 0 and 7, the result is
            // 12.
            string sql = @"select sum(value) from 
                        (select top 14 sum(value) as value from [belnetia].[DashboardStats] ds 
                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on ds.groupguid=sc.machgroupguid
                            where ds.statid=@dashId 
                            and ds.partitionId=@partitionId
                            group by ds.eventtime
                            order by ds.eventtime desc) as results";

            //Single PC Filter
            if (Convert.ToDecimal(groupId) > 0)
            {
                // Reached only when groupId converts to a value above zero; a null groupId
                // converts to 0 and a non-numeric one throws FormatException. With type "o" every
                // machine group whose orgFK equals groupId is matched; any other type, including
                // null, matches the single group whose guid equals groupId.
                string groupFilter = (type == "o")
                    ? " and groupGuid in (select machGroupGuid from machgroup where orgFK=@groupId) "
                    : " and groupGuid=@groupId ";
                // The filtered variant differs from the default in the appended group condition
                // and has no partitionId clause, so partition limiting here rests on the
                // fn_GetScopedMachGroupsForFilter join.
                sql =
                    string.Format(
                        @"select sum(value) from (select top 14 sum(value) as value from [belnetia].[DashboardStats] 
                        inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on groupguid=sc.machgroupguid
                        where statid=@dashId 
                        {0}
                        group by eventtime
                        order by eventtime desc) as results",
                        groupFilter);
            }

            // Both totals in GetQuickCharts come from here, each with a different stat id.
            return ADOGateway.ExecuteScalarInt(sql, dbparams);
        }

        /// <summary>
        /// Gets the stat totals for the quick stats and the mini charts.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="groupId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        public DashboardStatsMiniResult Get(string sessionId, string groupId, string type)
        {
            // Default GET action: forwards to GetQuickCharts, so the session, group and type rules
            // described there apply unchanged.
            return GetQuickCharts(sessionId, groupId, type);
        }

        #endregion

        #region + Get Active Threat Count for PC filter +

        /// <summary>
        /// Sums ActiveThreats over the ClientStatus rows in the caller's scope, optionally narrowed
        /// by group. The optional parameters let GetQuickCharts pass its own arguments straight
        /// through; sessionId is handed to GetCookieSessionInfo as given.
        /// </summary>
        public int GetActiveThreat(string groupId, string type = null, string sessionId = "0")
        {
            var userInfo = _sh.GetCookieSessionInfo(sessionId);
            // A SessionId of "-1" marks a failed lookup. The method logs it and returns 0, which a
            // caller cannot tell apart from a genuine zero count.
            if (userInfo.SessionId == "-1")
            {
                Logger.Error("Please log back into application and try again.");
                return 0;
            }

            string strSql = String.Empty;
            // Same filter rule as the other queries: only a groupId above zero narrows the sum,
            // while 0 or null covers all scoped groups.
            bool isPcFilter = Convert.ToDecimal(groupId) > 0;

            if (isPcFilter)
            {
                //Sum all the active threats for single pc case
                strSql = string.Format(@"SELECT Sum(ActiveThreats) AS ActiveThreats
                  FROM belnetia.ClientStatus AS CS
                  inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on CS.groupGuid=sc.machgroupguid
                WHERE CS.[groupGuid] {0}", (type == "o") ? "in (select machGroupGuid from machgroup where orgFK=@groupId)" : "= @groupId");
            }
            else
            {
                //Sum all the active threats
                strSql =
                    @"SELECT Sum(ActiveThreats) AS ActiveThreats
                  FROM belnetia.ClientStatus AS CS
                  inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on CS.groupGuid=sc.machgroupguid";
            }

            // @groupId is bound in both branches; the unfiltered SQL ignores it.
            DbParameter[] dbparams =
            {
                ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
            };

            return ADOGateway.ExecuteScalarInt(strSql, dbparams);
        }

        #endregion

        #region + Get the Threats Removed for the PC filter +
        
        /// <summary>
        /// Mirrors GetActiveThreat for the ThreatsRemoved column, with the same session handling,
        /// filtering and parameters. GetQuickCharts reports its result as TotalThreatsRemoved.
        /// </summary>
        public int GetThreatsRemoved(string groupId, string type = null, string sessionId = "0")
        {
            var userInfo = _sh.GetCookieSessionInfo(sessionId);
            if (userInfo.SessionId == "-1")
            {
                Logger.Error("Please log back into application and try again.");
                return 0;
            }

            string strSql = string.Empty;
            bool isPcFilter = Convert.ToDecimal(groupId) > 0;

            if (isPcFilter)
            {
                //Sum all the TotalThreats for single pc
                strSql = string.Format(@"SELECT Sum(ThreatsRemoved) AS ThreatsRemoved
                  FROM belnetia.ClientStatus AS CS
                  inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on CS.groupGuid=sc.machgroupguid
                WHERE CS.[groupGuid] {0}", (type == "o") ? "in (select machGroupGuid from machgroup where orgFK=@groupId)" : "= @groupId");
            }
            else
            {
                //No filter: Sum TotalThreats all times
                strSql =
                    @"SELECT Sum(ThreatsRemoved) AS ThreatsRemoved
                  FROM belnetia.ClientStatus AS CS
                  inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on CS.groupGuid=sc.machgroupguid";
            }

            DbParameter[] dbparams =
            {
                ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
            };

            return ADOGateway.ExecuteScalarInt(strSql, dbparams);
        }

        #endregion 

        /// <summary>
        /// Forwards unchanged to GetStatsDataForChart.
        /// </summary>
        public DashboardStatsResult GetStatsData(string sessionId, int id, string groupId, string type, int top)
        {
            return GetStatsDataForChart(sessionId, id, groupId, type, top);
        }

        /// <summary>
        /// Builds a time series for one stat id: at most top rows, newest eventtime first, each
        /// turned into a DashboardStats point. Unlike the fixed 14-point series in GetQuickCharts,
        /// the caller chooses the length.
        /// </summary>
        public DashboardStatsResult GetStatsDataForChart(string sessionId, int id, string groupId, string type, int top)
        {
            AdminSessionInfo userInfo = null;
            if (sessionId != "0")
            {
                userInfo = _sh.GetSessionInfo(sessionId);
            }
            else
            {
                // A sessionId of "0" means the id is read from the request's sessionId cookie.
                // This reads HttpContext.Current, so it depends on running inside an HTTP request.
                var cookie = HttpContext.Current.Request.Cookies["sessionId"];
                if (cookie != null)
                {
                    sessionId = cookie.Value;
                    userInfo = _sh.GetSessionInfo(sessionId);
                }
            }

            // userInfo stays null when no cookie was sent, so this check covers both a missing
            // cookie and a failed lookup. In either case the caller gets a DashboardStatsResult
            // with no Data set.
            if (userInfo == null || userInfo.SessionId == "-1")
            {
                Logger.Error("Please log back into application and try again.");
                return new DashboardStatsResult();
            }

            DbParameter[] dbparams =
            {
                ADOGateway.CreateParameter("@dashId", DbType.Int32, id),
                ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId), 
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
            };

            string sql;
            // Only a groupId of exactly 0 takes the unfiltered branch here, whereas the other
            // methods test for above zero. In this branch values are summed across all scoped
            // groups per eventtime.
            if (Convert.ToDecimal(groupId) == 0)
            {
                // top is an int, so formatting it into the SQL text inserts only a number, and top
                // 0 yields no rows.
                sql =
                    string.Format(
                        @"select top {0} ds.eventtime, sum(ds.value) as value from [belnetia].[DashboardStats] ds
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on ds.groupguid=sc.machgroupguid
                                            where ds.statid = @dashId 
                                            group by ds.eventTime
                                            order by ds.eventTime desc", top);
            }
            else if (type == "o")
            {
                // Sums per eventtime across every group whose orgFK equals groupId, limited to the
                // session's partition.
                sql =
                    string.Format(
                        @"select top {0} eventtime, sum(value) as value from [belnetia].[DashboardStats] 
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on groupguid=sc.machgroupguid
                                            where statid = @dashId 
                                            and partitionId=@partitionId
                                            and groupGuid in (select machGroupGuid from machgroup where orgFK=@groupId)
                                            group by eventTime
                                            order by eventTime desc", top);
            }
            else
            {
                // Single group: rows are taken as stored, with no grouping, so each DashboardStats
                // row for that group becomes its own point.
                sql =
                    string.Format(
                        @"select top {0} eventtime, value from [belnetia].[DashboardStats]
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on groupguid=sc.machgroupguid
                                            where statid = @dashId 
                                            and partitionId=@partitionId
                                            and groupGuid=@groupId 
                                            order by eventTime desc", top);
            }

            // Rows keep the newest-first order set by the SQL, and nothing reorders them
            // afterwards. Each eventtime passes through its string form and DateTime.Parse before
            // Utility.ToUnixTime. A NULL value becomes an empty string, and Convert.ToInt32 throws
            // FormatException on it.
            var dt = ADOGateway.FillDataTable(sql, dbparams);

            // Convert the tabel into a generic list
            var result = dt.Rows.Cast<DataRow>().Select(row => new DashboardStats
            {
                TimeTick = Utility.ToUnixTime(DateTime.Parse(row["eventtime"].ToString())),
                Value = Convert.ToInt32(row["value"].ToString())
            }).ToList();
            return new DashboardStatsResult { Data = result };
        }

        /// <summary>
        /// Computes every quick-stat figure and mini-chart series in one call, issuing twelve SQL
        /// queries one after another, plus the session lookups.
        /// </summary>
        public DashboardStatsMiniResult GetQuickCharts(string sessionId, string groupId, string type)
        {
            AdminSessionInfo userInfo = null;
            if (sessionId != "0")
            {
                userInfo = _sh.GetSessionInfo(sessionId);
            }
            else
            {
                var cookie = HttpContext.Current.Request.Cookies["sessionId"];
                if (cookie != null)
                {
                    // The cookie value replaces sessionId, so the later GetThreatsRemoved and
                    // GetActiveThreat calls receive this id rather than "0".
                    sessionId = cookie.Value;
                    userInfo = _sh.GetSessionInfo(sessionId);
                }
            }

            if (userInfo == null || userInfo.SessionId == "-1")
            {
                Logger.Error("Please log back into application and try again.");
                return new DashboardStatsMiniResult();
            }

            // Computed once and reused by every query block below.
            bool isPcFilter = Convert.ToDecimal(groupId) > 0;

            #region + Quick Try Now Stats +

            #region + Total Try Now +

            // Counts machNameTab rows that have a matching belnetia.clients row, that is, machines
            // with a client record. This count is reported as TotalInstalls.
            string actualSql = @"SELECT COUNT(*) FROM machNameTab mt INNER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid";
            // The same join restricted to clients whose StatusId is 3. Its count divided by the
            // actualSql count gives PercentFailedInstalls.
            string failSql = @"SELECT COUNT(*) FROM machNameTab mt INNER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid
                                            WHERE wr.StatusId = 3";
            if (isPcFilter)
            {
                // One group condition is spliced into both counting queries, so the total and
                // failed counts cover the same machines.
                string groupFilter = (type == "o")
                    ? "mt.machGroupGuid in (select machGroupGuid from machgroup where orgFK=@groupId)"
                    : "mt.machGroupGuid = @groupId";
                actualSql = string.Format(
                    @"SELECT COUNT(*) FROM machNameTab mt INNER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid
                                            WHERE {0}", groupFilter);
                failSql = string.Format(
                    @"SELECT COUNT(*) FROM machNameTab mt INNER JOIN belnetia.clients wr ON wr.id=mt.agentguid
                                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid
                                            WHERE {0} AND wr.StatusId = 3", groupFilter);
            }

            var actualActiveClientInstalls = ADOGateway.ExecuteScalarInt(actualSql,
                new DbParameter[] { ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName) });

            // Sum of the 14 most recent per-eventtime TryNowInstall totals, reported as
            // Installs14.
            var totalInstalls14DaysStat = GetTopStatsTotals(userInfo, groupId, type,
                (int) AgentStatsTypes.TryNowInstall);
            var failedInstallsCountInt = ADOGateway.ExecuteScalarInt(failSql,
                new DbParameter[] { ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName) });

            // The percentage is rounded by Convert.ToInt32 to the nearest integer, with ties going
            // to the even number. Example: 3 failing of 40 gives 7.5, which rounds to 8. With no
            // installs it stays 0 and the division is skipped.
            decimal failedInstalls = 0;
            if (actualActiveClientInstalls > 0)
                failedInstalls = Convert.ToInt32(((float)failedInstallsCountInt/
                                                  actualActiveClientInstalls)*100);

            #endregion

            #region + Total Threats Removed +

            // Passes the possibly cookie-derived sessionId on, so this call resolves the session
            // again through GetCookieSessionInfo.
            var removalCount = GetThreatsRemoved(groupId, type, sessionId);

            #endregion

            #region + Get Active Threat +

            var activeThreats = GetActiveThreat(groupId, type, sessionId);

            #endregion  

            #region + Total Opts +

            // Total Opts
            var optTotalAndOptFailStat8Days = GetTopStatsTotals(userInfo, groupId, type,
                (int) AgentStatsTypes.TotalOptimizationAndTotalOptimizationFails);

            decimal failedOpts = 0;
            if (removalCount > 0)
                failedOpts = Convert.ToInt32(((float) optTotalAndOptFailStat8Days/
                                              (removalCount + optTotalAndOptFailStat8Days))*100);

            #endregion

            #region + Get Total Machines +

            // Counts the non-null agentguid values of scoped machNameTab rows, with or without a
            // client record. This count is the denominator for the install percentage.
            string machinesCountSql = @"select count(mt.agentguid) from dbo.machNameTab mt
                                inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid";
            if (isPcFilter)
            {
                var groupFilter = (type == "o")
                    ? " mt.machgroupGuid in (select machGroupGuid from machgroup where orgFK=@groupId) "
                    : " mt.machgroupGuid=@groupId ";
                machinesCountSql =
                    string.Format(
                        @"select count(mt.agentguid) from dbo.machNameTab mt
                                        inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on mt.machgroupguid=sc.machgroupguid
                                        where {0}", groupFilter);
            }

            // A fresh parameter array for the machines count; the mini-chart loop below reassigns
            // this variable on every pass.
            DbParameter[] dbparams = new DbParameter[]
            {
                ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
            };

            var machinesCountInt = ADOGateway.ExecuteScalarInt(machinesCountSql, dbparams);

            #endregion

            #region + To Total Machines totalPCs +

            // Share of machines that have a client record. Example: 40 installs over 50 machines
            // gives 80. With no machines it stays 0.
            decimal pcCount = 0;
            if (machinesCountInt > 0)
                pcCount = Convert.ToInt32((((float)actualActiveClientInstalls)/ machinesCountInt)*100);

            #endregion

            #endregion

            #region + Mini Charts +

            // One series per entry of statsIds, filled in the same index order.
            var miniSqlResult = new int[5][];

            // This order fixes which miniSqlResult slot each stat lands in, and the returned
            // properties read those slots by index.
            int[] statsIds = { (int)AgentStatsTypes.TryNowInstall, (int)AgentStatsTypes.TotalOptimizations, (int)AgentStatsTypes.TotalOptimizationAndTotalOptimizationFails, (int)AgentStatsTypes.TotalOptimizationFails, (int)AgentStatsTypes.TryNowInstallFails };

            for (var i = 0; i < 5; i++)
            {
                // Rebuilt on each pass because @dashId changes with statsIds[i].
                dbparams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@dashId", DbType.Int32, statsIds[i]),
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)
                };
                
                // Unlike GetTopStatsTotals, which adds them into one number, this returns the
                // individual sums of the 14 most recent eventtimes.
                string sqlMini =
                    @"select top 14 sum(ds.value) as value from [belnetia].[DashboardStats] ds 
                            inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on ds.groupguid=sc.machgroupguid
                            where ds.statid=@dashId 
                            group by eventtime
                            order by eventtime desc";
                //Single PC Filter
                if (isPcFilter)
                {
                    string groupFilter = (type == "o")
                        ? " and groupGuid in (select machGroupGuid from machgroup where orgFK=@groupId) "
                        : " and groupGuid=@groupId ";
                    sqlMini =
                        string.Format(
                            @"select top 14 sum(value) as value from [belnetia].[DashboardStats] 
                        inner join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) sc on groupguid=sc.machgroupguid
                        where statid=@dashId 
                        {0}
                        group by eventtime
                        order by eventtime desc",
                            groupFilter);
                }

                var dt = ADOGateway.FillDataTable(sqlMini, dbparams);

                //we want a single zero entry vs. null by initializing our result.
                var result = new int[1];
                // Rows arrive newest first, and Reverse puts them oldest first. Example: sums 9, 4
                // and 6 for the latest three eventtimes become [6, 4, 9].
                if (dt.Rows.Count > 0)
                {
                    result = dt.Rows.Cast<DataRow>()
                        .Select(row => Convert.ToInt32(row["value"].ToString())).Reverse().ToArray();
                }

                miniSqlResult[i] = result;
            }

            #endregion

            // The Max and Min calls below run over these series. The single-zero fallback keeps
            // them from throwing on an empty array, and in that case both report 0.
            return new DashboardStatsMiniResult
            {
                TotalThreatsRemoved = removalCount,
                ActiveThreads = activeThreats,
                InstallsPerDay = miniSqlResult[0],
                OptRunPerDay = miniSqlResult[1],
                OptFailPerDay = miniSqlResult[2],
                InstallFailPerDay = miniSqlResult[3],
                TotalInstallsPerDay = miniSqlResult[4],
                TotalMachines = machinesCountInt,
                PercentInstalls = Convert.ToInt32(pcCount),
                TotalInstalls = actualActiveClientInstalls,
                OptimizationsRun14 = removalCount,
                Installs14 = totalInstalls14DaysStat,
                PercentFailedOptimizations = Convert.ToInt32(failedOpts),
                PercentFailedInstalls = Convert.ToInt32(failedInstalls),

                TopOptInstalls14 = miniSqlResult[0].Max(),
                BottomOptInstalls14 = miniSqlResult[0].Min(),

                TopFailedInstalls14 = miniSqlResult[1].Max(),
                BottomFailedInstalls14 = miniSqlResult[1].Min(),

                TopFailedOptimizations14 = miniSqlResult[2].Max(),
                BottomFailedOptimizations14 = miniSqlResult[2].Min()
            };
        }
    }
}
