/*
 * Looks up the machine group guid for an agent guid with a parameterized scalar query against
 * dbo.machnametab, logging the agent guid and error message when the query throws.
 */
using System;

using NLog;

using Pridavex.Commons.DataAccess.ADO;

using System.Data;

namespace Belnetia.Pridavex.Utlity.Helpers
{
    public class AgentHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public AgentHelper()
        {
        }

        public decimal GetMachGroupGuid( decimal agentGuid )
        {
            try
            {
                return ADOGateway.ExecuteScalarDecimal(
                    "select machgroupGuid from dbo.machnametab where agentGuid=@agentGuid",
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                );
            }
            catch ( Exception e)
            {
                Logger.Error( "GetMachGroupGuid - Failed to get group guid for[{0}]: Error[{1}]", agentGuid, e.Message );
                // Zero is returned on failure, so a caller gets the same value from a thrown query
                // as from a stored zero.
                return decimal.Zero;
            }
        }
    }
}
