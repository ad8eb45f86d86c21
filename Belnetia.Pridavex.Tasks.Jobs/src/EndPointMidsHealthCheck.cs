/*
 * Quartz job that finds clients whose status row has StatusId 2 but lacks a DeviceMID or
 * InstanceMID, and calls BelnetiaHelper.GetBelnetiaEndpointStatus for each one under the
 * "kDefault" name. The whole query result is read into a list before any helper call. Clients are
 * handled one at a time on the scheduler thread; an exception from any call ends the loop, so
 * later clients wait for the next trigger.
 */
using System;
using System.Data;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Quartz;
using System.Linq;
using System.Threading.Tasks;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    public class EndPointMidsHealthCheck : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started EndPointMidsHealthCheck Task...");

                // A NULL Id becomes an empty string and a NULL PartitionId becomes 1, so a row
                // with both NULL yields ("", 1) and is then skipped by the empty-id check.
                var endpointList = ADOGateway.FillDataTable("SELECT [C].[Id], [StatusId], [PartitionId], [C].[DeviceMID], [C].[InstanceMID] FROM [ksubscribers].[belnetia].[Clients] C JOIN [ksubscribers].[belnetia].[ClientStatus] CS ON C.Id = CS.ClientId\r\n                  WHERE StatusId = 2 AND (([CS].[DeviceMID] IS NULL OR [CS].[DeviceMID] = '') OR ([CS].[InstanceMID] IS NULL OR [CS].[InstanceMID] = ''))").Rows.Cast<DataRow>().Select(row => new { AgentGuid = row["Id"] != DBNull.Value ? row["Id"].ToString() : string.Empty, PartitionId = row["PartitionId"] != DBNull.Value ? Convert.ToDecimal(row["PartitionId"].ToString()) : 1 }).ToList();

                Belnetia.Pridavex.Data.BelnetiaHelper belnetiaHelper = new Belnetia.Pridavex.Data.BelnetiaHelper();
                foreach (var item in endpointList)
                {
                    if (!String.IsNullOrEmpty(item.AgentGuid))
                    {
                        belnetiaHelper.GetBelnetiaEndpointStatus(item.AgentGuid, "kDefault", item.PartitionId);
                    }
                }

                Logger.Info("Finished EndPointMidsHealthCheckTask...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed EndPointMidsHealthCheck Task.... Error: [{0}]", ex.Message);
                return Task.FromResult(0);
            }
        }
    }
}
