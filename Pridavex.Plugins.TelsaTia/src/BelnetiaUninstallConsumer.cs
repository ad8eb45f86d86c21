/*
 * Reads an endpoint's uninstall log from the agent's folder under the user profiles path and acts
 * on what it reports. Process deserializes the request, resolves the partition, and builds the log
 * path. It refuses a path that resolves outside the profiles folder, then has LogFileConsumers
 * read and archive the log. A successful uninstall calls DoBelnetiaUninstalledFinalize, which
 * removes the client records and scheduled scripts. Otherwise the client is marked as failed
 * removal and uninstall script 1601600153 is scheduled again for Windows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using static Belnetia.Pridavex.Model.Domain.Client;

namespace Pridavex.Plugins.TelsaTia
{
    using System.Reflection;
    using Hermes;
    using NLog;

    /// <inheritdoc />
    public class BelnetiaUninstallConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaUninstallConsumer).FullName);

        /// <summary>
        /// Sends one SQL batch. With true it deletes the Clients and ClientStatus rows and the
        /// script assignments; with false it deletes only the script assignments. Process always
        /// passes true.
        /// </summary>
        public static void DoBelnetiaUninstalledFinalize(string agentGuid, bool deleteClientsClientStatusRecord)
        {

            // The agent GUID is passed as a Decimal parameter, so it must be a numeric string.
            var sqlParams = new[]
                 {
                     ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid)
                 };

            // The LIKE prefixes match any script ID that starts with 1401400 or 1601600. That
            // covers 1601600115 and 1401400102 to 1401400105 from the install finalize, and the
            // uninstall retry 1601600153.
            var deleteExistingScheduledScriptsSql = "DELETE FROM scriptAssignment WHERE (scriptId LIKE '1401400%' OR scriptId LIKE '1601600%') AND agentGuid = @agentGuid;";
            var deleteClientsSql = deleteClientsClientStatusRecord
                ? "DELETE belnetia.Clients WHERE Id=@agentGuid;\r\nDELETE belnetia.ClientStatus WHERE ClientId=@agentGuid;"
                : string.Empty;
            // Both statements use the same @agentGuid parameter. When deleteClientsSql is empty,
            // the batch is just a leading space and the script delete.
            ADOGateway.ExecuteNonQuery(deleteClientsSql + " " + deleteExistingScheduledScriptsSql, sqlParams);
        }

        /// <summary>
        /// The full path must lie under baseFolder. The trailing separator stops a sibling from
        /// matching: with base "C:\p" the root is "C:\p\", so "C:\p2\x" fails. An empty baseFolder
        /// means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            // Both sides are resolved by GetFullPath, so ".." segments in the agent GUID are
            // applied before the case-insensitive prefix test.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public override bool Process()
        {
                // This runs before the try, so a failed deserialization or partition lookup throws
                // out of Process instead of returning false.
                RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(this.hermes.MTTransaction.Request.Data);
                reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
                string profilesFolder = PridavexPaths.GetPathUserProfiles();
                string sourceFile = Path.Combine(profilesFolder,
                    $"{reqDataObj.AgentGuid}\\getfiles\\belnetia\\belnetiauninstall.log");

                Logger.Debug("Start - Uninstall log consumer for agent[{0}]", reqDataObj.AgentGuid);
                try
                {
                    // A rejected path returns false before the log is read or archived, so no
                    // status or data changes.
                    if (!IsInsideFolder(profilesFolder, sourceFile))
                    {
                        Logger.Warn("[{0}]: Uninstall log path for agent[{1}] is outside the user profiles folder.", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid);
                        return false;
                    }

                    LogFileConsumers lfc = new LogFileConsumers();
                    bool wasUninstalled = lfc.ConsumeUninstallLog(sourceFile);
                    Logger.Debug("wasUninstalled: {0}", wasUninstalled);
                    // The log is archived before the outcome is acted on, so a later failure does
                    // not cause the same log to be processed again.
                    lfc.ArchiveLogFile(sourceFile);

                if (wasUninstalled)
                {
                    DoBelnetiaUninstalledFinalize(reqDataObj.AgentGuid, true);
                }
                else
                {
                    // this is the retry after uninstall script failed
                    var dt = new DataTasks();
                    // The client gets the removal-failed sub-status, with "installedCheck" passed
                    // as the third argument.
                    dt.SetClientStatus(reqDataObj.AgentGuid, (int)SubStatus.SubStatusIds.EndpointRemovalFailedId,
                        "installedCheck");

                    // Only script 1601600153 is given, in the second script slot; the first and
                    // third slots are null.
                    BelnetiaHelper.RunScriptForOs(reqDataObj.AdminName, reqDataObj.AgentGuid, "windows",
                        null,
                        1601600153, null, 300);
                }

                Logger.Debug("Finished Uninstall Log for Agent[{0}]", reqDataObj.AgentGuid);
                    return true;
                }
                catch (Exception ex)
                {
                    // Only ex.Message is logged, so the stack trace is not recorded.
                    Logger.Error("[{0}]: Failed to consume Uninstall Log for agent[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, ex.Message);
                    return false;
                }
        }
    }
}
