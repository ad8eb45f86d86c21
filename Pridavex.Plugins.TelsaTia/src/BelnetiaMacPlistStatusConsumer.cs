using System;
using System.Reflection;
using System.IO;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// BelnetiaMacPlistStatusConsumer.cs (MAC OS SPECIFIC)
    /// Summary description for BelnetiaMacPlistStatusConsumer
    /// This script consumer deals with only processing the plist file which is generated when the
    /// belnetia mac software is installed and / or ran or standing still.
    /// </summary>
    public class BelnetiaMacPlistStatusConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaMacPlistStatusConsumer).FullName);

        /// <summary>
        /// Passes the returned wragentdata.plist to ProcessPlist for this agent and partition. Any
        /// exception makes the transaction return false.
        /// </summary>
        public override bool Process()
        {
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            // This path uses "GetFiles" while the other consumers use "getfiles". The two are the
            // same on case-insensitive Windows file systems.
            string pathPlistFile = Path.Combine(PridavexPaths.GetPathUserProfiles(), $"{reqDataObj.AgentGuid}\\GetFiles\\belnetia\\wragentdata.plist");

            Logger.Debug($"Start - Plist File consumer for agent[{reqDataObj.AgentGuid}]");
            try
            {
                var pp = new ProcessPlist();
                pp.ConsumePlistStatus(reqDataObj.AgentGuid, reqDataObj.PartitionId, pathPlistFile);
                Logger.Debug($"Finished Consuming Plist for Agent[{reqDataObj.AgentGuid}]");

                return true;        //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to consume Plist File for agent[{1}]. Error [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, e.Message);
                return false;       //Terminate with an error.
            }
        }

    }

}
