/*
 * Consumes an agent's registry status log. It resolves the agent's partition from the database and
 * builds the log path under the agent's GetFiles folder in the user profiles path. It then passes
 * that path, with the agent and partition ids, to ProcessRegistry.ConsumeRegistryStatus. Process
 * returns true when that call finishes, and false when the path escapes the profiles folder or the
 * call throws.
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
    public class BelnetiaRegistryStatusConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaRegistryStatusConsumer).FullName);

        /// <summary>
        /// Both paths are resolved with GetFullPath and compared against the root plus a trailing
        /// separator. This rejects '..' escapes and sibling folders that share the root's prefix,
        /// and the comparison ignores case.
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
            // Deserialization and this lookup run before the try, so a failure in them is not
            // turned into false.
            reqDataObj.PartitionId = Pridavex.Commons.DataAccess.ADO.SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);
            string profilesFolder = PridavexPaths.GetPathUserProfiles();
            string sourceFile = Path.Combine(profilesFolder,
                $"{reqDataObj.AgentGuid}\\GetFiles\\belnetia\\registrystatus.log");

            Logger.Debug("Start - Registry Status log consumer for agent[{0}]", reqDataObj.AgentGuid);
            try
            {
                if (!IsInsideFolder(profilesFolder, sourceFile))
                {
                    Logger.Warn("[{0}]: Registry status log path for agent[{1}] is outside the user profiles folder.", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid);
                    return false;
                }

                ProcessRegistry pr = new ProcessRegistry();
                pr.ConsumeRegistryStatus(reqDataObj.AgentGuid, reqDataObj.PartitionId, sourceFile);
                Logger.Debug("Finished Consuming Registry for Agent[{0}]", reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to consume Registry for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, reqDataObj.AgentGuid, ex.Message);
                return false;
            }
        }
    }
}
