/*
 * Creates and updates client rows in belnetia.clients through ADOGateway. CreateClientData inserts
 * a client once, keyed by the agent id, and SetClientStatus later overwrites that row's status
 * fields. Both pass values as parameters, log any failure with the method name and raw agent id,
 * and rethrow it.
 */
using System;
using System.Reflection;
using System.Data;
using System.Data.Common;
using Pridavex.Commons.DataAccess.ADO;
using NLog;

namespace Belnetia.Pridavex.Data
{
    public class DataTasks
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public void CreateClientData(string agentGuid, string partitionId, string portalId)
        {
            try
            {
                // Parsing happens inside the try, so a null or malformed id, or a portal id that
                // is not a GUID, is logged and rethrown before any SQL runs.
                decimal parsedAgentGuid = Decimal.Parse(agentGuid);
                decimal parsedPartitionId = Decimal.Parse(partitionId);
                Guid parsedPortalId = Guid.Parse(portalId);

                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, parsedAgentGuid),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, parsedPartitionId),
                    ADOGateway.CreateParameter("@portalId", DbType.Guid, parsedPortalId)
                };

                // The IF NOT EXISTS guard makes a repeat call for the same agent a no-op, so an
                // existing row keeps its status and install date; a new row starts at status 2.
                var sql = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid) BEGIN 
                                INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                values(@agentGuid, 2, getutcdate(), @partitionId, @portalId) END;";

                ADOGateway.ExecuteNonQuery(sql, parameters);
            }
            catch (Exception exc)
            {
                Logger.Error("[{0}]: Failed to create client data for agent[{1}]. Error {2}", 
                    MethodInfo.GetCurrentMethod().Name, agentGuid, exc.Message);

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public void SetClientStatus(string agentGuid, int statusId, string statusText = null)
        {
            try
            {
                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@statusId", DbType.Int32, statusId),
                    ADOGateway.CreateParameter("@statusText", DbType.String, statusText)
                };

                // An agent id with no row changes zero rows without error.
                var sql = @"UPDATE belnetia.Clients SET StatusId = @statusId, Status = @statusText, StatusUpdateDate = GETUTCDATE() WHERE Id = @agentGuid";

                ADOGateway.ExecuteNonQuery(sql, parameters);
            }
            catch (Exception exc)
            {
                Logger.Error("[{0}]: Failed to update client status for agent[{1}]. Error {2}",
                    MethodInfo.GetCurrentMethod().Name, agentGuid, exc.Message);

                throw;
            }
        }
    }
}
