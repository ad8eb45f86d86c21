/*
 * Keeps a running daily total per stat, partition and group in the DashboardStats table.
 * UpdateBelnetiaStats looks up today's row using a UTC midnight-to-midnight range, adds num to
 * that row if it exists, and otherwise inserts the row and then adds zero-valued rows for any stat
 * ids 1 through 10 still missing for that day. Any exception is logged and swallowed, so callers
 * get no failure signal.
 */
using Pridavex.Commons.DataAccess.ADO;
using NLog;

namespace Belnetia.Pridavex.Data
{
    using System;
    using System.Data;

    public class StatisticsHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The ids are not contiguous: 4, 5, 6 and 9 have no member here, yet the padding loop
        /// below still writes zero rows for them.
        /// </summary>
        public enum EnumBelnetiaStats
        {
            DailyInstallsScheduled = 1,
            DailyInstallsSucceed = 2,
            DailyInstallsFailed = 3,
            DailyThreatsRemoved = 7,
            DailyActiveThreats = 8,
            TotalInstalls = 10
        }

        /// <summary>
        /// statId is expected to be one of the EnumBelnetiaStats values, passed as an int.
        /// </summary>
        public void UpdateBelnetiaStats(int statId, int num, decimal partitionId, decimal groupId)
        {
            try
            {
                var dtNow = DateTime.UtcNow;
                // Truncates the current UTC time to midnight, so 14:30 becomes 00:00 of the same
                // day; with endDateTime at the next midnight, the lookups match the half-open day
                // range [start, end).
                var startDateTime = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, 0, 0, 0);
                var endDateTime = startDateTime.AddDays(1);
                var param = new[] {
                    ADOGateway.CreateParameter("@statId", DbType.Int32, statId),
                    ADOGateway.CreateParameter("@startDate", DbType.DateTime, startDateTime),
                    ADOGateway.CreateParameter("@endDate", DbType.DateTime, endDateTime),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)};

                var id = ADOGateway.ExecuteScalarInt(@"select top 1 id from [belnetia].[DashboardStats] where statid = @statId 
                            and partitionid=@partitionId 
                            and groupguid=@groupId
                            and eventtime >= @startDate and eventtime < @endDate", param);
                // Zero or a negative id means no row was found for today, so the insert branch
                // runs.
                if (id > 0)
                {
                    // Day's record exists -> update
                    param = new[] {
                        ADOGateway.CreateParameter("@id", DbType.Int32, id),
                        ADOGateway.CreateParameter("@num", DbType.Int32, num) };
                    // Adds num to the stored value instead of overwriting it, so repeated calls on
                    // the same day accumulate, and a negative num lowers the total.
                    ADOGateway.ExecuteNonQuery(@"update [belnetia].[DashboardStats] set value=value+@num where id=@id", param);
                }
                else
                {
                    // Insert new record
                    param = new[] {
                        ADOGateway.CreateParameter("@statId", DbType.Int32, statId),
                        ADOGateway.CreateParameter("@eventTime", DbType.DateTime, startDateTime),
                        ADOGateway.CreateParameter("@value", DbType.Int32, num),
                        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                        ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                    };
                    // The new row is stamped with midnight rather than the actual call time, so
                    // every update for a day shares one eventtime.
                    ADOGateway.ExecuteNonQuery(@"insert [belnetia].[DashboardStats] (statid, eventtime, value, partitionid, groupguid)
                            values(@statId, @eventTime, @value, @partitionId, @groupId)", param);

                    // Pad stats 1 to 10 with 0 for the day, so that they are present in graphs
                    for (var i = 1; i < 11; i += 1)
                    {
                        // This loop runs after the insert, so the exists check finds the stat just
                        // written and keeps its num value; every other id from 1 through 10
                        // without a row for the day gets a value of 0.
                        param = new[] {
                            ADOGateway.CreateParameter("@statId", DbType.Int32, i),
                            ADOGateway.CreateParameter("@startDate", DbType.DateTime, startDateTime),
                            ADOGateway.CreateParameter("@endDate", DbType.DateTime, endDateTime),
                            ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                            ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                        };
                        ADOGateway.ExecuteNonQuery(@"if not exists(select id from [belnetia].[DashboardStats] where statid=@statId 
                                and eventtime >= @startDate and eventtime < @endDate and partitionId=@partitionId
                                and groupGuid = @groupId)  
                                insert [belnetia].[DashboardStats] (statid, eventtime, value, partitionid, groupguid) 
                                values(@statId, @startDate, 0, @partitionId, @groupId) ", param);
                    }
                }

            }
            catch (Exception)
            {
                // Only statId, num and partitionId are logged; groupId and the exception itself
                // are not recorded.
                Logger.Error("Could not update belnetia statistics type[{0}]; num[{1}]; partitionId[{2}]", statId, num, partitionId);
            }
        }

    }
}
