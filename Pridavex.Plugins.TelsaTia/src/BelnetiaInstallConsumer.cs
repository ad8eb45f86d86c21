/*
 * Handles the transaction that reports an agent's install log. It resolves the agent's partition,
 * checks that the log path stays under the user profiles folder, reads and archives the log,
 * creates client data and sets the client status. A successful install then runs
 * DoBelnetiaInstalledFinalize, which clears the duplicate flag, starts two script runs and queues
 * a threat seed row. A failed install raises an install-failed alert instead.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Utlity.Helpers;
using DataTasks = Belnetia.Pridavex.Data.DataTasks; // 006 and 013 Helpers both have a DataTasks; the data layer's, as the uninstall consumers use

namespace Pridavex.Plugins.TelsaTia
{
    using Hermes;
    using NLog;

    /// <summary>
    /// Class BelnetiaInstallConsumer.
    /// </summary>
    /// <seealso cref="Hermes.TransactionGenericBase" />
    public class BelnetiaInstallConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaInstallConsumer).FullName);

        /// <summary>
        /// Does the install belnetia finalize.
        /// </summary>
        /// <param name="systemAdminId">The system admin identifier.</param>
        /// <param name="agentGuid">The agent unique identifier.</param>
        /// <param name="partitionId">The partition identifier.</param>
        /// <param name="endPointOsType">Type of the end point os.</param>
        public static void DoBelnetiaInstalledFinalize(string systemAdminId, string agentGuid, string partitionId, string endPointOsType)
        {
            
            // remove the duplicate flag whether it was anything before (for replacement workstation start them in sync)
            try
            {
                // Convert.ToDecimal throws for a non-numeric id. That error and any delete error
                // are only logged, so the script runs and the seed insert below still happen.
                new DuplicateMidEndpointDataHelper().Delete(Convert.ToDecimal(agentGuid),
                    Convert.ToDecimal(partitionId));
            }
            catch (Exception ex)
            {
                Logger.Error(ex,
                    $"Failed while trying to remove duplicate flag for: {agentGuid}-{partitionId}. Error: {ex.ToString()}");
            }

            // The script ids, delay values and flags go through unchanged. Exceptions from these
            // calls or from the insert below are not caught here; they reach the caller, and
            // Process turns them into false.
            BelnetiaHelper.RunScriptForOs(systemAdminId, agentGuid, endPointOsType,
                1601600115, 1401400102, 1401400103, 300);
            BelnetiaHelper.RunScriptForOs(systemAdminId, agentGuid, endPointOsType,
                null, 1401400104, 1401400105, 420, false);
            //enable threat consumers
            var sqlParams = new[]
            {
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            // The not-exists guard keeps one wr-threatseed row per agent and partition, so a
            // repeated finalize adds nothing. A new row expires two days after it is inserted.
            ADOGateway.ExecuteNonQuery(
                @"if not exists(select tempname from belnetia.wrtempdata where tempname='wr-threatseed' and tempvalue=@agentGuid and partitionid=@partitionId)
                    INSERT INTO belnetia.wrtempdata(tempName, tempValue, tempvalue2, expiredate, partitionid) 
                    VALUES('wr-threatseed',@agentGuid,'',DATEADD(day,2,CURRENT_TIMESTAMP),@partitionId)",
                sqlParams);
        }

        /// <summary>
        /// Both paths go through Path.GetFullPath, so '..' segments are resolved before the
        /// comparison. The separator appended to the root stops a sibling such as Profiles2 from
        /// passing as inside Profiles. An empty base folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public override bool Process()
        {
            var dt = new DataTasks();
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(this.hermes.MTTransaction.Request.Data);
            // The partition always comes from this database lookup, because the deserializer never
            // sets it. These lookups run outside the try, so their exceptions leave Process
            // instead of becoming false.
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
            string profilesFolder = PridavexPaths.GetPathUserProfiles();
            string sourceFile = Path.Combine(profilesFolder,
                $"{reqDataObj.AgentGuid}\\GetFiles\\belnetia\\belnetiaInstall.log");
            Logger.Debug("Started - Install log consumer for agent[{0}]", reqDataObj.AgentGuid);
            AgentHelper ah = new AgentHelper();
            string cPortalId = new BelnetiaHelper().GetClientPortalInfoId(reqDataObj.AgentGuid);


            try
            {
                // An agent id containing ..\ would resolve the log path outside the profiles
                // folder. Such a request is refused before any file is read or archived.
                if (!IsInsideFolder(profilesFolder, sourceFile))
                {
                    Logger.Warn("Install log path for Agent[{0}] is outside the user profiles folder.", reqDataObj.AgentGuid);
                    return false;
                }

                LogFileConsumers lfc = new LogFileConsumers();
                bool isInstalled = lfc.ConsumeInstallLog(sourceFile);
                Logger.Debug("IsInstalled: {0}", isInstalled);

                // The log is archived whatever the parse result. Client data is created in both
                // branches before the status is set.
                lfc.ArchiveLogFile(sourceFile);
                dt.CreateClientData(reqDataObj.AgentGuid, reqDataObj.PartitionId, cPortalId);
                Logger.Debug("IsClientDataCreated: {0}", true);
                if (isInstalled)
                {
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)Status.Installed);
                    // The OS type is fixed to windows for this consumer. If finalize throws, the
                    // Installed status already written stays, and Process returns false.
                    DoBelnetiaInstalledFinalize(reqDataObj.AdminName, reqDataObj.AgentGuid, reqDataObj.PartitionId, "windows");
                }
                else
                {
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)Status.InstallOrReinstallFailed);
                    var alertHelper = new AlertHelperEx();
                    // decimal.Parse needs numeric partition and agent ids. A non-numeric id throws
                    // here after the failed status is written, and the catch returns false.
                    alertHelper.TryCreateBelnetiaAlert(decimal.Parse(reqDataObj.PartitionId), BelnetiaAlerts.InstallFailedId, decimal.Parse(reqDataObj.AgentGuid));
                }

                Logger.Debug("Finished Install Log for Agent[{0}]", reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to consume Install Log for Agent[{0}]. Error [{1}]", reqDataObj.AgentGuid,
                    ex.Message);
                return false;
            }
        }
    }
}
