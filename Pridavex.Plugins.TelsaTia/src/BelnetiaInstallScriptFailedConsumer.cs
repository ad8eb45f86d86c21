/*
 * Records a failed install script for one agent. It looks up the agent's partition, sets its
 * belnetia.clients row to Status.InstallOrReinstallFailed, and raises the install-failed belnetia
 * alert through AlertHelperEx. Any exception returns false, including a partition or agent id that
 * decimal.Parse cannot read.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Model;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaInstallScriptFailedConsumer
    /// </summary>
    public class BelnetiaInstallScriptFailedConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaInstallScriptFailedConsumer).FullName);

        public override bool Process()
        {
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);

            try
            {
                // The partition is stored on the request first, because the alert call below
                // parses it as a decimal.
                reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
                Logger.Debug("Start - belnetiaInstallScriptFailedConsumer for agent[{0}]", reqDataObj.AgentGuid);
                DbParameter[] prms = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, reqDataObj.AgentGuid) };
                // The enum value is written into the SQL text, and only the agent id is sent as a
                // parameter. If no row matches, the table is left as is, but the alert is still
                // raised.
                ADOGateway.ExecuteNonQuery($"UPDATE belnetia.Clients SET StatusId = {(int)Status.InstallOrReinstallFailed} WHERE Id = @agentGuid", prms);

                var ah = new AlertHelperEx(null);
                ah.TryCreateBelnetiaAlert(decimal.Parse(reqDataObj.PartitionId), BelnetiaAlerts.InstallFailedId, decimal.Parse(reqDataObj.AgentGuid), true, null, false);
                
                Logger.Debug("Finished - belnetiaInstallScriptFailedConsumer for agent[{0}]", reqDataObj.AgentGuid);
                return true;        //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed - Install problem for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, reqDataObj?.AgentGuid, e.Message);
                return false;       //Terminate with an error.
            }
        }

    }
}
