/*
 * Responds to a failed registry status check by running one of two belnetia scripts on the agent
 * right away. Which script runs depends on whether the agent's OS is 64-bit. Deserializing and the
 * partition lookup run before the try, so their failures escape Process, while failures in the
 * script step are logged and return false.
 */
using System;
using System.Reflection;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia;
using Hermes;
using NLog;
using Belnetia.Pridavex.Data;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaRegistryStatusFailedConsumer
    /// </summary>
    public class BelnetiaRegistryStatusFailedConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaRegistryStatusFailedConsumer).FullName);

        public override bool Process()
        {
            Models.RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            Logger.Debug("Start - Registry Status Failed consumer for agent[{0}]", reqDataObj.AgentGuid);
            try
            {
                // The first id of the pair is used for 64-bit agents and the second for all
                // others.
                bool is64bit = SQLHelper.IsOS64bit(reqDataObj.AgentGuid);
                BelnetiaHelper.RunBelnetiaScriptNow(reqDataObj.AdminName, reqDataObj.AgentGuid, is64bit ? 1601600111 : 1601600112);

                Logger.Debug("Finished Consuming Registry for Agent[{0}]", reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to consume Registry for agent[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, e.Message);
                return false;
            }
        }

    }
}
