// Stand-in for the host vendor's Pridavex.Commons.DataAccess.ADO.SQLHelper: only the members the plug-in calls,
// answered from the connection ADOGateway uses.
using System;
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
    }
}
