/*
 * Consumes an agent's active threats log. It resolves the agent's partition from the database and
 * builds the log path under the agent's GetFiles folder in the user profiles path. It then hands
 * that path, with the agent and partition ids, to ProcessRegistry.ConsumeRegistryThreats. Process
 * returns true when that call completes, and false when the path escapes the profiles folder or
 * any step inside the try throws.
 */
using System;
using System.IO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia.Models;

namespace Pridavex.Plugins.TelsaTia
{
    using System.Reflection;
    using Hermes;
    using NLog;

    /// <inheritdoc />
    public class BelnetiaRegistryThreatConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaRegistryThreatConsumer).FullName);

        /// <summary>
        /// Resolving with GetFullPath removes '..' segments before the prefix test. The trailing
        /// separator keeps a folder such as Profiles2 from matching Profiles, and the test ignores
        /// case.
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
            RequestData reqDataObj = Deserializer.DeserializeToRequestDataObject(this.hermes.MTTransaction.Request.Data);
            // This lookup and the deserialization above sit outside the try, so their exceptions
            // propagate instead of producing false.
            reqDataObj.PartitionId = Pridavex.Commons.DataAccess.ADO.SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
            string profilesFolder = PridavexPaths.GetPathUserProfiles();
            string sourceFile = Path.Combine(profilesFolder,
                $"{reqDataObj.AgentGuid}\\GetFiles\\belnetia\\activethreats.log");

            Logger.Debug("Start - Threat consumer for agent[{0}]", reqDataObj.AgentGuid);
            try
            {
                if (!IsInsideFolder(profilesFolder, sourceFile))
                {
                    Logger.Warn("[{0}]: Threat log path for agent[{1}] is outside the user profiles folder.", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid);
                    return false;
                }

                ProcessRegistry pr = new ProcessRegistry();
                pr.ConsumeRegistryThreats(reqDataObj.AgentGuid, reqDataObj.PartitionId, sourceFile);
                Logger.Debug("Finished Consuming Registry Threats for Agent[{0}]", reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to consume Registy Threats for agent[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, ex.Message);
                return false;
            }
        }
    }
}
