using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaIsUninstalledSuccessConsumer
    /// </summary>
    public class BelnetiaIsUninstalledSuccessConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaIsUninstalledSuccessConsumer).FullName);

        /// <summary>
        /// Acts only when BelnetiaIsInstalled is negative. In that case it sets StatusId 11, clears
        /// the status text, stamps the update time in UTC and finalizes the uninstall. Any other
        /// value changes nothing and still returns true.
        /// </summary>
        public override bool Process()
        {
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);

            try
            {
                reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
                Logger.Debug("Start - belnetia IsUninstalled consumer for agent[{0}]", reqDataObj.AgentGuid);

                if (reqDataObj.BelnetiaIsInstalled < 0)
                {
                    DbParameter[] prms = new DbParameter[] { ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, reqDataObj.AgentGuid) };
                    
                    ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.Clients SET StatusId = 11, Status = NULL, StatusUpdateDate = GETUTCDATE() WHERE Id = @agentGuid", prms);

                    BelnetiaUninstallConsumer.DoBelnetiaUninstalledFinalize(reqDataObj.AgentGuid, false);
                }

                Logger.Debug("Finished Consuming belnetia IsUninstalled for Agent[{0}]", reqDataObj.AgentGuid);
                return true;        //Terminate and coding has completed successfully.

            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed - uninstall problem for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, reqDataObj?.AgentGuid, e.Message);
                return false;       //Terminate with an error.
            }
        }
    }
}
