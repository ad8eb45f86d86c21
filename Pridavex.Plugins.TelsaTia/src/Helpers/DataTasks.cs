/*
 * Records client rows in the belnetia.clients table and changes their status through ADOGateway
 * with parameterized SQL. CreateClientData parses its string inputs to decimal and Guid, then
 * inserts a row only when none has that id. SetClientStatus updates the status of a row by id.
 * Both methods catch any exception and log its message without rethrowing.
 */
using Pridavex.Commons.DataAccess.ADO;
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Belnetia.Pridavex.Data;

namespace Pridavex.Plugins.TelsaTia.Helpers
{
    public class DataTasks
    {
        private static readonly NLog.ILogger Logger = NLoggerFactory.LoggerInstance(typeof(DataTasks).FullName);

        public bool CreateClientData(string agentGuid, string partitionId, string portalId)
        {
            try
            {
                if (string.IsNullOrEmpty(agentGuid))
                    return false;
                // A non-numeric value such as "abc" makes decimal.Parse throw, so the catch block
                // logs it and the method returns false. An invalid portalId fails the same way in
                // Guid.Parse.
                decimal agentGuidParam = decimal.Parse(agentGuid);
                if (String.IsNullOrEmpty(partitionId))
                {
                    return false;
                }
                decimal partitionIdParam = decimal.Parse(partitionId);
                Guid portalIdParam = Guid.Parse(portalId);
                var dbParams = new DbParameter[] {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuidParam),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionIdParam),
                    ADOGateway.CreateParameter("@portalId", DbType.Guid, portalIdParam)
                };
                // Because of the existence check, a repeat call with an existing id inserts
                // nothing and still returns true. New rows start with status 2 and the UTC install
                // time.
                string sql = @"IF NOT EXISTS(SELECT 1 FROM belnetia.clients where id=@agentGuid) BEGIN 
                                INSERT belnetia.clients (id, statusid, installdate, partitionid, portalId)
                                values(@agentGuid, 2, getutcdate(), @partitionId, @portalId) END;";
                ADOGateway.ExecuteNonQuery(sql, dbParams);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to create client data for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, agentGuid, e.Message);
                return false;
            }
        }

        public void SetClientStatus(string agentGuid, int statusId)
        {
            try
            {
                // Unlike CreateClientData, this passes agentGuid as the raw string without parsing
                // it first.
                var parameters = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@statusId", DbType.Int32, statusId)
                };
                string sqlQuery = $"UPDATE belnetia.Clients SET StatusId = @statusId WHERE Id = @agentGuid";
                // If no row has this id, no row changes and nothing reports that.
                ADOGateway.ExecuteNonQuery(sqlQuery, parameters);
            }
            catch (Exception e)
            {
                // Failures are only logged, and the method then returns normally to its caller.
                Logger.Error("[{0}]: Failed to update client status for agent[{1}]. Error {2}",
                    MethodBase.GetCurrentMethod().Name, agentGuid, e.Message);
            }
        }
    }
}
