/*
 * Passes a site key validation failure for one agent to
 * BelnetiaSiteKeyValidationConsumer.HandleSiteKeyValidatingFailure, together with an
 * EndpointRemediationHelper built from that agent id. The request is deserialized and its
 * partition looked up before the try, so failures there escape Process. A failure while building
 * the helper or in the handler is logged and returns false.
 */
using System;
using System.Data.Common;
using System.Reflection;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data;
using static Belnetia.Pridavex.Model.Domain.Client;
using Belnetia.Pridavex.Data.Helpers;


namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaSiteKeyValidationFailedConsumer
    /// </summary>
    public class BelnetiaSiteKeyValidationFailedConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaSiteKeyValidationConsumer).FullName);
        /// <summary>
        /// Kept as a field, so it holds the latest request after Process returns and is overwritten
        /// on each call.
        /// </summary>
        private RequestData reqDataObj;

        /// <summary>
        /// Passes the site key failure for this agent to the shared handler in
        /// BelnetiaSiteKeyValidationConsumer.
        /// </summary>
        public override bool Process()
        {
            reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            Logger.Debug("Start - Site Key Validation Failed consumer for agent[{0}]", reqDataObj.AgentGuid);
            try
            {
                // The helper is built before the handler runs, so the handler receives the client
                // state as it is read at that moment.
                BelnetiaSiteKeyValidationConsumer.HandleSiteKeyValidatingFailure(EndpointRemediationHelper.GetInstanceForClient(reqDataObj.AgentGuid));
                Logger.Debug("Finished Site Key Validation Failed consumer for Agent[{0}]", reqDataObj.AgentGuid);

                return true;        //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to perform Site Key Validation Failed for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, e.Message);
                return false;       //Terminate with an error.
            }
        }

    }
}
