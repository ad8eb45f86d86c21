/*
 * Builds threat reports for a partition and machine group from belnetia.threathistory joined to
 * machnametab. Both methods convert Unix-time bounds with FromUnixTime, filter on an inclusive
 * event time range, and narrow machines to the group with the same SQL fragment. Each returns a
 * result object with Success set, and on any exception logs the error and returns Success=false
 * with null Data and the exception message.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Model;
using NLog;
using System.Globalization;

namespace Belnetia.Pridavex.Data
{
    public class ReportHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public ThreatTypeTotalsResult GetThreatFileCounts(decimal partitionId, long startDate,
            long endDate, decimal groupId, string type)
        {
            try
            {
                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@startDate", DbType.DateTime, startDate.FromUnixTime()),
                    ADOGateway.CreateParameter("@endDate", DbType.DateTime, endDate.FromUnixTime()),
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                };

                // The group id is formatted with the invariant culture so its decimal text, e.g.
                // 12.5 rather than 12,5, is the same under every server culture before it goes
                // into the SQL text.
                var groupIdString = groupId.ToString(CultureInfo.InvariantCulture);
                // Keeps machines whose group belongs to the org with this id or is one of the
                // groups fn_GetChildMachGroups returns for it; the fragment begins with AND so it
                // can be appended to an existing condition.
                var groupString = $" AND (mt.machGroupGuid in (select mg.machGroupGuid from dbo.machGroup mg where mg.orgFK in ({groupIdString.SqlSanitize()})) \r\n" +
                                    $"                                        OR mt.machGroupGuid in (select machGroupGuid FROM [dbo].[fn_GetChildMachGroups]('{groupIdString.SqlSanitize()}'))) ";

                // Counts threats per infection name in the window, largest first;
                // COUNT(at.infection) skips nulls, so a null-infection group reports 0.
                var data = (from DataRow row in ADOGateway.FillDataTable($@"select count(at.infection) as threatcount, at.infection                        
                            from belnetia.threathistory at
	                        join machnametab mt on at.clientid=mt.agentguid
	                        where (at.eventtime >= @startDate and at.eventtime <= @endDate)
                            and mt.partitionid=@partitionId
                            {groupString}
                            group by at.infection
                            order by count(infection) desc", param).Rows
                            select new ThreatTypeTotals
                            {
                                FileType = row["infection"].ToString(),
                                Count = Convert.ToInt64(row["threatcount"])
                            }).ToList();

                return new ThreatTypeTotalsResult
                {
                    Success = true,
                    Data = data
                };
            }
            catch (Exception ex)
            {
                Logger.Error("{0}: Failed query for partitionId[{1}] : Error[{2}]: Trace[{3}]",
                    MethodInfo.GetCurrentMethod().Name, partitionId, ex.Message, ex.StackTrace);
                return new ThreatTypeTotalsResult
                {
                    Success = false,
                    Data = null,
                    LogMessage = ex.Message
                };
            }
        }

        public ThreatLogListResult GetMachineThreatLog(decimal partitionId, long startDate,
            long endDate, decimal groupId, string type)
        {
            try
            {
                var param = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@startDate", DbType.DateTime, startDate.FromUnixTime()),
                    ADOGateway.CreateParameter("@endDate", DbType.DateTime, endDate.FromUnixTime()),
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                };

                var groupIdString = groupId.ToString(CultureInfo.InvariantCulture);
                var groupString = $" AND (mt.machGroupGuid in (select mg.machGroupGuid from dbo.machGroup mg where mg.orgFK in ({groupIdString.SqlSanitize()})) \r\n" +
                                  $"                                        OR mt.machGroupGuid in (select machGroupGuid FROM [dbo].[fn_GetChildMachGroups]('{groupIdString.SqlSanitize()}'))) ";

                // Lists every threat event in the window, newest first, with the machine display
                // name and file name.
                var data = (from DataRow row in ADOGateway.FillDataTable($@"select mt.displayname, at.eventtime, at.infection, at.filename                        
                            from belnetia.threathistory at
	                        join machnametab mt on at.clientid=mt.agentguid
	                        where (at.eventtime >= @startDate and at.eventtime <= @endDate)
                            and mt.partitionid=@partitionId
                            {groupString}
                            order by at.eventtime desc", param).Rows
                            select new ThreatLogList
                            {
                                // A null event time becomes 0; otherwise the value is turned to
                                // text and parsed back under the current culture before ToUnixTime
                                // converts it.
                                MachineName = row["displayname"].ToString(),
                                EventTime = Convert.IsDBNull(row["EventTime"])
                                        ? 0
                                        : DateTime.Parse(row["EventTime"].ToString()).ToUnixTime(),
                                FileName = row["filename"].ToString(),
                                Infection = row["infection"].ToString()
                            }).ToList();

                // A fresh array carries only the partition and group values, as this count has no
                // date range.
                param = new[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                };

                // This query has no WHERE clause, so the partition test and the AND-prefixed group
                // fragment extend the join's ON condition; it counts the group's clients whether
                // or not they had threats in the window.
                var totalMachines = ADOGateway.ExecuteScalarInt($@"select count(*) from belnetia.clients at
                            join machnametab mt on at.id=mt.agentguid
                            and mt.partitionid=@partitionId
                            {groupString}", param);

                // TotalThreats is the number of event rows returned, not the number of distinct
                // machines or infection names.
                return new ThreatLogListResult
                {
                    Success = true,
                    Data = data,
                    TotalThreats = data.Count,
                    TotalMachines = totalMachines
                };
            }
            catch (Exception ex)
            {
                Logger.Error("{0}: Failed query for partitionId[{1}] : Error[{2}]: Trace[{3}]",
                    MethodInfo.GetCurrentMethod().Name, partitionId, ex.Message, ex.StackTrace);
                return new ThreatLogListResult
                {
                    Success = false,
                    Data = null,
                    LogMessage = ex.Message,
                    TotalThreats = 0,
                    TotalMachines = 0
                };
            }
        }
    }
}
