// Stand-in for the host vendor's Pridavex.Commons.DataAccess.ADO.SQLHelper: only the members the plug-in calls,
// answered from the connection ADOGateway uses.
using System;
using System.Data;
using Npgsql;

namespace Pridavex.Commons.DataAccess.ADO
{
    public static class SQLHelper
    {
        /// <summary>The host name of the database server.</summary>
        public static string GetDatabaseServerName()
        {
            using (var connection = ADOGateway.CreateConnection())
            {
                return new NpgsqlConnectionStringBuilder(connection.ConnectionString).Host;
            }
        }

        /// <summary>True when the database server runs on this machine (the one named by machineId).</summary>
        public static bool IsMachinePridavexDbServer(string machineId)
        {
            var host = GetDatabaseServerName() ?? "";
            return host.StartsWith("/") || host == "localhost" || host == "127.0.0.1" || host == "::1"
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The agent's partition (dbo.machNameTab), as text; null for an unknown agent.</summary>
        public static string GetAgentPartitionId(string agentGuid) =>
            ADOGateway.ExecuteScalarString("select partitionId from dbo.machNameTab where agentGuid=@agentGuid",
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(agentGuid)));

        /// <summary>True when the host's audit of the agent (dbo.userIpInfo.osInfo) names a 64-bit system.</summary>
        public static bool IsOS64bit(string agentGuid) => IsOS64bit(Convert.ToDecimal(agentGuid));

        public static bool IsOS64bit(decimal agentGuid)
        {
            var osInfo = ADOGateway.ExecuteScalarString("select osInfo from dbo.userIpInfo where agentGuid=@agentGuid",
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)) ?? "";
            return osInfo.Contains("64");
        }
    }
}
