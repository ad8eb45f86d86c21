/*
 * Records that an endpoint's uninstall script failed. Process deserializes the request, looks up
 * the partition, and sets the client's StatusId to 4. It then asks AlertHelperEx to create the
 * uninstall-failed alert. A failure at any of these steps is logged and gives false; otherwise it
 * returns true.
 */
using System;
using System.Data;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model;

namespace Pridavex.Plugins.TelsaTia
{
    using System.Reflection;
    using Hermes;
    using NLog;

    /// <inheritdoc />
    public class BelnetiaUninstallScriptFailedConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaUninstallScriptFailedConsumer).FullName);

        /// <inheritdoc />
        public override bool Process()
        {
            // If deserialization returns null, the try fails at once and the catch returns false.
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(this.hermes.MTTransaction.Request.Data);

            try
            {
                // Unlike the uninstall log consumer, the partition lookup runs inside the try, so
                // a failure here returns false instead of throwing.
                reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
                Logger.Debug("Start - belnetiaUninstallScriptFailedConsumer for agent[{0}]", reqDataObj.AgentGuid);

                var sqlParams = new[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, reqDataObj.AgentGuid)
                };
                // Status 4 marks a failed uninstall script. Alert 6202 is raised afterwards, with
                // the partition and agent parsed as decimals.
                string sql = "UPDATE belnetia.Clients SET StatusId = 4 WHERE Id = @agentGuid";
                // The status update runs before the alert. If the alert step throws, the update
                // has already run.
                ADOGateway.ExecuteNonQuery(sql, sqlParams);

                // creating the alert
                AlertHelperEx ah = new AlertHelperEx();
                // decimal.Parse throws on a null or non-numeric partition or agent ID, which sends
                // control to the catch.
                ah.TryCreateBelnetiaAlert(decimal.Parse(reqDataObj.PartitionId), BelnetiaAlerts.UninstallFailedId, decimal.Parse(reqDataObj.AgentGuid));


                Logger.Debug("Finished - belnetiaUninstallScriptFailedConsumer for agent[{0}]", reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception ex)
            {
                // The null-conditional access keeps logging working when deserialization returned
                // null.
                Logger.Error("[{0}]: Failed to Uninstall Script Failed for agent[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj?.AgentGuid, ex.Message);
                return false;
            }
        }
    }
}
