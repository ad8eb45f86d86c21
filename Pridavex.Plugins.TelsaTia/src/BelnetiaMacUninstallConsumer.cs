/*
 * Reads the macOS uninstall log an agent returned and archives it. Depending on the result, it
 * either finalizes the uninstall or sets the client back to Status.Uninstalling and runs a mac os
 * script on the agent. LogFileConsumers reads the verdict from the log and renames the file. The
 * partition lookup and deserialization run before the try, so their failures throw out of Process,
 * while later failures are logged and return false.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using Microsoft.SqlServer.Server;
using NLog;
using Belnetia.Pridavex.Data;
using DataTasks = Belnetia.Pridavex.Data.DataTasks; // 006 and 013 Helpers both have a DataTasks; the data layer's sets the status text too

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaMacUninstallConsumer
    /// </summary>
    public class BelnetiaMacUninstallConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaMacUninstallConsumer).FullName);

        public override bool Process()
        {
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            string pathLogFile = Path.Combine(PridavexPaths.GetPathUserProfiles(), string.Format("{0}\\getfiles\\belnetia\\belnetiauninstall.log", reqDataObj.AgentGuid));
            Logger.Debug("Start - Uninstall log consumer for agent[{0}]", reqDataObj.AgentGuid);
            try
            {
                var lfc = new LogFileConsumers();
                bool wasUninstalled = lfc.ConsumeUninstallLog(pathLogFile);
                Logger.Debug($"wasUninstalled: {wasUninstalled}");
                //This will rename the log file.
                lfc.ArchiveLogFile(pathLogFile);

                if (wasUninstalled)
                {
                    // The second argument is true here, as in the health check's uninstall path.
                    // The isInstalled consumer passes false.
                    BelnetiaUninstallConsumer.DoBelnetiaUninstalledFinalize(reqDataObj.AgentGuid, true);
                }
                else
                {
                    var dt = new DataTasks();
                    // This DataTasks overload also stores 'installedCheck' as the status text next
                    // to Status.Uninstalling.
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)Status.Uninstalling, "installedCheck");

                    // Queues script 1601600157 for the mac os endpoint, passing 300d and true as
                    // given, while the client stays Uninstalling.
                    BelnetiaHelper.RunScriptForOs(reqDataObj.AdminName, reqDataObj.AgentGuid, "mac os", 1601600157, null, null, 300d, true);
                }
                
                Logger.Debug("Finished Uninstall Log for Agent[{0}]", reqDataObj.AgentGuid);
                return true;  //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to consume Uninstall Log for agent[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, e.Message);
                return false;      //Terminate with an error.
            }
        }

    }

}
