using Pridavex.Commons.DataAccess.ADO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Belnetia.Pridavex.Alerts;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Utlity;
using Belnetia.Pridavex.Common;
using System.Data.Common;

namespace Pridavex.Plugins.TelsaTia.Helpers
{
    public class InstallHelper
    {
        private static readonly NLog.ILogger Logger = NLoggerFactory.LoggerInstance(typeof(InstallHelper).FullName);

        /// <summary>
        /// installType 1 selects by organisation id, any other value by machine group guid. Returns
        /// false on the first failure, possibly after some agents were already processed.
        /// </summary>
        public bool AutoInstallBelnetiaClient(int installType, decimal ownerId, decimal partitionId)
        {
            try
            {
                //1 -> org; 2-> group
                var param = new DbParameter[]{ADOGateway.CreateParameter("@ownerId", DbType.Decimal, ownerId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)};
                // Agents already listed in belnetia.clients for this partition are skipped, so a
                // rerun only picks up agents not yet in that table.
                string sql = @"select mt.agentguid, uip.osType from machnametab mt 
                                join userIpInfo uip on mt.agentguid=uip.agentguid
                                join machgroup mg on mg.machgroupguid=mt.machgroupguid
                                where mt.agentGuid not in ( select id from belnetia.clients where partitionId=@partitionId)" + (installType == 1 ? " and mg.orgFK=@ownerId" : " and mg.machgroupguid=@ownerId");

                // installDelay grows by 5 per agent but is never passed to any call.
                int installDelay = 5;
                var dt = ADOGateway.FillDataTable(sql, param);
                foreach(DataRow row in dt.Rows)
                {
                    var agentGuid = row["agentguid"].ToString();
                    // The bitness picks which script id of each pair runs for this agent.
                    bool is64Bit = SQLHelper.IsOS64bit(agentGuid);
                    // Both scripts are started per agent in this order; RunBelnetiaScriptNow's
                    // result is not checked, so the agent is marked installed either way.
                    BelnetiaHelper.RunBelnetiaScriptNow("*system*", agentGuid, is64Bit ? 1401400102 : 1401400103);
                    BelnetiaHelper.RunBelnetiaScriptNow("*system*", agentGuid, is64Bit ? 1401400104 : 1401400105);
                    installDelay += 5;
                    //Update new agent to the clients table
                    param = new DbParameter[]{ADOGateway.CreateParameter("@agentguid", DbType.Decimal, row["agentguid"]),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)};
                    // Existing rows only get status 1; new rows get status 1 with install and
                    // status dates in UTC, in the belnetia.clients table the select filters on.
                    ADOGateway.ExecuteNonQuery(@"if exists(select id from belnetia.clients where id=@agentguid)
                                update belnetia.clients set statusid=1 where id=@agentguid
                            else
                                INSERT INTO [belnetia].[Clients]
                                       ([Id]
                                       ,[StatusId]
                                       ,[LastStatusDate]
                                       ,[InstallDate]
                                       ,[PartitionId])
                                 VALUES
                                       (@agentGuid
                                       ,1
                                       ,getutcdate()
                                       ,getutcdate()
                                       ,@partitionId)",param);
                    
                }
                // The count is every selected row, whether or not its scripts succeeded.
                Logger.Debug("[{0}]: Installed {1} belnetia clients", MethodBase.GetCurrentMethod().Name, dt.Rows.Count);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failure - Error: [{1}]; Call Stack: [{2}]", MethodBase.GetCurrentMethod().Name, ex.Message, ex.StackTrace);
                return false;
            }
        }

        public void InstallBelnetia(decimal agentGuid)
        {
        }

    }
}
