using System;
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
using Belnetia.Pridavex.Model;
using DataTasks = Belnetia.Pridavex.Data.DataTasks; // 006 and 013 Helpers both have a DataTasks; the data layer's, as the uninstall consumers use
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaMacInstallConsumer
    /// </summary>
    public class BelnetiaMacInstallConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaMacInstallConsumer).FullName);

        /// <summary>
        /// Decides the result of a macOS install from three returned files: wasInstalled.log,
        /// isInstalled.log and belnetiainstall.log. The client record is created whatever the
        /// outcome.
        /// </summary>
        public override bool Process()
        {
            DataTasks dt = new DataTasks();

            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            string pathLogFile = Path.Combine(PridavexPaths.GetPathUserProfiles(), string.Format("{0}\\getfiles\\belnetia\\belnetiainstall.log", reqDataObj.AgentGuid));
            string pathWasInstalled = Path.Combine(PridavexPaths.GetPathUserProfiles(), string.Format("{0}\\getfiles\\belnetia\\wasInstalled.log", reqDataObj.AgentGuid));
            string pathIsInstalled = Path.Combine(PridavexPaths.GetPathUserProfiles(), string.Format("{0}\\getfiles\\belnetia\\isInstalled.log", reqDataObj.AgentGuid));

            Logger.Debug("[{0}]: Start - Install log consumer for agent[{1}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid);

            //get portal info id for this agent
            string portalInfoGuid = new BelnetiaHelper().GetClientPortalInfoId(reqDataObj.AgentGuid);

            int wasInstalled = 0; //default (1 is yes)
            int isInstalled = 0;  //default (1 is yes)

            try
            {
                //check to see if contents of log file shows it was already installed before we
                //began installing it.
                if (File.Exists(pathWasInstalled))
                {
                    string wasInstalledText = File.ReadAllText(pathWasInstalled);
                    if (!string.IsNullOrEmpty(wasInstalledText))
                    {
                        // Tabs and line breaks are removed, then the first run of digits is
                        // parsed. For example "1\r\n" gives 1. Content with no digits makes
                        // int.Parse throw, and the whole consumer returns false.
                        wasInstalled = int.Parse(Regex.Match(Regex.Replace(wasInstalledText, @"\t|\n|\r", ""), @"\d+").Value, NumberStyles.None, CultureInfo.InvariantCulture);
                    }
                }

                //check to see if contents of log file shows it is installed
                if (File.Exists(pathIsInstalled))
                {
                    string isInstalledText = File.ReadAllText(pathIsInstalled);
                    if (!string.IsNullOrEmpty(isInstalledText))
                    {
                        isInstalled = int.Parse(Regex.Match(Regex.Replace(isInstalledText, @"\t|\n|\r", ""), @"\d+").Value, NumberStyles.None, CultureInfo.InvariantCulture);
                    }
                }

                //consume contents of belnetiainstall.log.  This shows us what was going on when the install took place.
                var lfc = new LogFileConsumers();
                // Success is declared when any one of the three signals shows it. For example,
                // wasInstalled 0, isInstalled 1 and an unconsumed log still count as installed.
                bool wasConsumed = lfc.ConsumeMacInstallLog(reqDataObj.AgentGuid, reqDataObj.PartitionId, pathLogFile);

                //add record to DB for this client under belnetia.clients table
                dt.CreateClientData(reqDataObj.AgentGuid, reqDataObj.PartitionId, portalInfoGuid);

                //if we see plist install and isinstalled contents in result file then this worked.
                if ( ((wasInstalled > 0) || (isInstalled > 0)) || wasConsumed)
                {
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)Status.Installed);
                    BelnetiaInstallConsumer.DoBelnetiaInstalledFinalize(reqDataObj.AdminName, reqDataObj.AgentGuid, reqDataObj.PartitionId, "mac os");
                }
                else  //installation failed
                {
                    // A failed install is marked InstallOrReinstallFailed and alert 6201 is
                    // created directly, not queued.
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)Status.InstallOrReinstallFailed);

                    var ah = new AlertHelperEx(null);
                    ah.TryCreateBelnetiaAlert(decimal.Parse(reqDataObj.PartitionId), BelnetiaAlerts.InstallFailedId, decimal.Parse(reqDataObj.AgentGuid), true, null, false);
                }

                Logger.Debug("[{0}]: Finished Install Log for Agent[{1}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid);
                return true;  //Terminate and coding has completed successfully.
            }
            catch (Exception e)
            {
                Logger.Error("[{0}]: Failed to consume Install Log for Agent[{1}]. Error [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, e.Message);
                return false;      //Terminate with an error.
            }

        }
    }

}
