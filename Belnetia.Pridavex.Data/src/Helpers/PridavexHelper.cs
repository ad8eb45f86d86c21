/*
 * Wraps single-value ADOGateway queries for agent lookups: an agent's OS type, its machine group,
 * the agent count of a partition, and conversions between a group or organization name and its
 * numeric id. GetEndpointOsType reads the raw OS text and hands it to ParseOsType, which reduces
 * it to a small set of labels. GetMachGroupGuid, GetPridavexAgentCount, GetGroupOrOrgGuid and
 * GetGroupOrOrgName catch their exceptions, log them through NLog and return 0 or an empty string;
 * GetEndpointOsType and ParseOsType let exceptions propagate.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Linq;

using NLog;

using Pridavex.Commons;
using Pridavex.Commons.DataAccess.ADO;

using Belnetia.Pridavex.Common;


namespace Belnetia.Pridavex.Data.Helpers
{
    // these are functions that are normally offered in the PridavexAPI
    // dll. It makes integration of UI and BAL easier if we can have
    // our data access layer use them

    public sealed class PridavexSystemAdmin
    {
        /// <summary>
        /// A public static field rather than a constant, so any code can reassign it at runtime.
        /// </summary>
        public static string SystemAdminId = "*system*";
    }

    public class PridavexHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // return the osType of a for a given agent
        public static string GetEndpointOsType(string id)
        {
            var paramGetOs = new[]
              {
                    ADOGateway.CreateParameter("@id", DbType.Decimal, id),
               };

            var queryOs = @"select isnull(ostype, '') from dbo.useripinfo where agentguid=@id";
            // The id string is sent as a Decimal parameter for agentguid; a null ostype comes back
            // as an empty string, which ParseOsType maps to "unknown".
            return ParseOsType(ADOGateway.ExecuteScalarString(queryOs, paramGetOs).ToLower());

        }

        /// <summary>
        /// Maps free OS text to "unknown", "mac os", "linux" or "windows", checking in that order:
        /// "Mac OS X 10.15" gives "mac os", "Ubuntu Linux" gives "linux", and any other text, such
        /// as "FreeBSD", gives "windows". A whitespace-only string is not empty, trims to nothing
        /// and so also yields "windows", not "unknown".
        /// </summary>
        public static string ParseOsType(string osType)
        {
            if (string.IsNullOrEmpty(osType))
            {
                return "unknown";
            }

            var ostype = osType.ToLower().Trim();
            if (ostype.Contains("mac os"))
            {
                return "mac os";
            }

            if (ostype.Contains("linux"))
            {
                return "linux";
            }

            return "windows";
        }
        /// <summary>
        /// Returns the machine group id recorded for one agent in dbo.machnametab, or 0 after
        /// logging when the query throws.
        /// </summary>
        public decimal GetMachGroupGuid(decimal agentGuid)
        {
            try
            {

                var param = new[]
            {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
           };

                string query = @"select machgroupGuid from dbo.machnametab where agentGuid=@agentGuid";

                return ADOGateway.ExecuteScalarDecimal(query, param);

            }
            catch (Exception exc)
            {
                Logger.Error("GetMachGroupGuid - Failed to get group guid for[{0}]: Error[{1}]", agentGuid,exc.Message);

                return 0;
            }
        }
        /// <summary>
        /// Counts every dbo.machnametab row in the partition; a failure also returns 0, so an error
        /// and an empty partition look the same to the caller.
        /// </summary>
        public static int GetPridavexAgentCount(decimal partitionId)
        {
            try
            {

                var param = new DbParameter[]
            {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
           };

                string query = @"select count(*) from dbo.machnametab where partitionId=@partitionId";

                return ADOGateway.ExecuteScalarInt(query, param);

            }
            catch (Exception exc)
            {
                Logger.Error(string.Format("[{0}]: ***** Failed to get managed agent count for partition[{1}]: Error[{2}]",
                    MethodBase.GetCurrentMethod().Name, partitionId, exc.Message));
                return 0;
            }
        }

        /// <summary>
        /// A filter containing a dot is treated as a machine group name and looked up in
        /// dbo.machgroup; any other text is treated as an organization ref in kasadmin.org. So
        /// "root.sales" returns a group id and "sales" an organization id, both within the
        /// partition; a null filter throws on Contains and is logged, returning 0.
        /// </summary>
        public decimal GetGroupOrOrgGuid(decimal partitionId, string groupFilter)
        {
            try
            {
                if (groupFilter.Contains("."))
                {
                    var groupParams = new[]
                  {
                    ADOGateway.CreateParameter("@groupName", DbType.String, groupFilter),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
               };

                    const string queryGroup = @"select machgroupguid from dbo.machgroup where groupname=@groupName and partitionId=@partitionId";

                    return ADOGateway.ExecuteScalarDecimal(queryGroup, groupParams);
                }

                var orgParams = new[]
                {
                    ADOGateway.CreateParameter("@orgName", DbType.String, groupFilter),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
               };

                const string queryOrg = @"select id from kasadmin.org where ref=@orgName and partitionId=@partitionId";

                return ADOGateway.ExecuteScalarDecimal(queryOrg, orgParams);
            }
            catch (Exception exc)
            {
                Logger.Error("[" + MethodBase.GetCurrentMethod().Name + "]: Error setting RSession: org/group[" + groupFilter + "]; Error[" + exc.Message + "]");
                return 0;
            }
        }

        /// <summary>
        /// The reverse of GetGroupOrOrgGuid: the id is tried as a machine group first and, only
        /// when that gives a null or empty name, as an organization id, so an id present in both
        /// tables yields the group name. Errors are logged and return "".
        /// </summary>
        public string GetGroupOrOrgName(decimal partitionId, decimal id)
        {
            try
            {
                var groupName = "";

                // find it in the group table
                // if it doesn't exist the dbo.machgroup table, try the org table
                var groupParams = new[]
                {
                    ADOGateway.CreateParameter("@id", DbType.Decimal, id),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
               };

                const string queryGroup = @"select groupName from dbo.machgroup where machgroupguid=@id and partitionId=@partitionId";

                groupName = ADOGateway.ExecuteScalarString(queryGroup, groupParams);

                if (string.IsNullOrEmpty(groupName))
                {
                    var orgParams = new[]
                    {
                        ADOGateway.CreateParameter("@id", DbType.Decimal, id),
                        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    };

                    const string queryOrg = @"select ref from kasadmin.org where id=@id and partitionId=@partitionId";

                    groupName = ADOGateway.ExecuteScalarString(queryOrg, orgParams);
                }

                return groupName;
            }
            catch (Exception exc)
            {
                Logger.Error(string.Format("[{0}]: Error setting RSession: org/group[{1}]; Error[{2}]",
                    MethodBase.GetCurrentMethod().Name, id, exc.Message));
                return "";
            }
        }
    }
}
