/*
 * Checks that the site key hash reported by an agent matches the site key stored for that client.
 * Process reads the agent's settings file as key=value lines and compares the HPL value against an
 * MD5 hash of the stored key. It then sets the client's sub-status to valid or invalid. A valid
 * key on an endpoint whose status is EndpointOk also triggers two autofix script runs, and an
 * exception after the helper is obtained records a validating-failed sub-status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pridavex.Plugins.TelsaTia.Models;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using static Belnetia.Pridavex.Model.Domain.Client;

namespace Pridavex.Plugins.TelsaTia
{
    using Hermes;
    using NLog;
    using Pridavex.Commons.DataAccess.ADO;
    using Pridavex.Commons.Utility.Paths;
    using System.Reflection;

    /// <summary>
    /// Belnetia Site Key Validation Consumer
    /// </summary>
    /// <inheritdoc />
    public class BelnetiaSiteKeyValidationConsumer : TransactionGenericBase
    {
        private const string KEY_HPL = "HPL";
        private RequestData reqDataObj = null;
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaSiteKeyValidationConsumer).FullName);
        private EndpointRemediationHelper erh;

        /// <summary>
        /// The stored key is hashed without hyphens, so a stored key AB-CD is hashed as ABCD. That
        /// hash must equal the reported value exactly, because == is an ordinal, case-sensitive
        /// comparison.
        /// </summary>
        private static bool IsHashedSiteKeyValid(string md5HashOfSiteKey, string siteKey)
        {
            string md5HashOfStrippedSiteKey = new Crypto().Md5HexHashOfString(siteKey.Replace("-", string.Empty));
            return md5HashOfSiteKey == md5HashOfStrippedSiteKey;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The failure sub-status pairs the helper's StatusId at call time with the
        /// validating-failed text key, and is written through the same helper.
        /// </summary>
        public static void HandleSiteKeyValidatingFailure(EndpointRemediationHelper erh)
        {
            var statusSetting = new SubStatus(erh.StatusId, "apiDataErrorSiteKeyValidatingFailed");
            erh.UpdateClientStatus(statusSetting.StatusId, statusSetting.GetStatusText());
        }

        /// <inheritdoc />
        public override bool Process()
        {
            this.reqDataObj = Deserializer.DeserializeToRequestDataObject(this.hermes.MTTransaction.Request.Data);
            this.reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(this.reqDataObj.AgentGuid);
            string profilesFolder = PridavexPaths.GetPathUserProfiles();
            string activeSettingsFile = Path.Combine(profilesFolder, $"{this.reqDataObj.AgentGuid}\\GetFiles\\belnetia\\settings");
            Logger.Debug("Start - Site Key Validation consumer for agent[{0}]", this.reqDataObj.AgentGuid);
            try
            {
                if (!IsInsideFolder(profilesFolder, activeSettingsFile))
                {
                    Logger.Warn("[{0}]: Settings file path for agent[{1}] is outside the user profiles folder.", MethodBase.GetCurrentMethod().Name, this.reqDataObj.AgentGuid);
                    return false;
                }

                // The helper is fetched before the file is read, so the catch can still record the
                // failure status if reading or comparing throws. If this call itself throws, erh
                // keeps its earlier value, and nothing is written when that value is null.
                this.erh = EndpointRemediationHelper.GetInstanceForClient(this.reqDataObj.AgentGuid);
                var kvps = this.GetFileContent(activeSettingsFile);
                var keycodeMatch = false;
                // A missing HPL entry, a missing file (which gives an empty map) or the value -1
                // all leave keycodeMatch false and lead to the invalid-key status.
                if (kvps.TryGetValue(KEY_HPL, out var hashOfSiteKey) && (hashOfSiteKey != "-1"))
                {
                    keycodeMatch = IsHashedSiteKeyValid(hashOfSiteKey, this.erh.SiteKey);
                }

                if (keycodeMatch)
                {
                    var statusSetting = new SubStatus(this.erh.StatusId, "apiDataErrorSiteKeyValid");
                    this.erh.UpdateClientStatus(statusSetting.StatusId, statusSetting.GetStatusText());

                    // The autofix scripts run only when the helper's StatusId equals EndpointOk at
                    // this point. Any other status gets only the valid-key status update.
                    if (this.erh.StatusId == (int)SubStatus.SubStatusIds.EndpointOk)
                    {
                        // only autofix for:
                        //service down, when the site key is valid
                        // 1401400102, 1401400103
                        const int servicesAreDownAutofixScriptId = 1401400102;
                        this.erh.RunScriptForOs(1601600115, servicesAreDownAutofixScriptId, 1401400103, 0, true);
                        //out of date, when the site key is valid
                        // 1401400104, 1401400105
                        const int outOfDateAutofixScriptId = 1401400104;
                        this.erh.RunScriptForOs(null, outOfDateAutofixScriptId, 1401400105, 30, false);
                    }

                  
                }
                else
                {
                    Logger.Warn($"[{MethodBase.GetCurrentMethod().Name}]: Site Key not valid for agent[{this.reqDataObj.AgentGuid}].");
                    // The invalid case uses the StatusId_InvalidSiteKey constant from the
                    // statically imported Client type, not the helper's current status.
                    var statusSetting = new SubStatus(StatusId_InvalidSiteKey, "apiDataErrorSiteKeyInvalid");
                    this.erh.UpdateClientStatus(statusSetting.StatusId, statusSetting.GetStatusText());
                }

                Logger.Debug("Finished Site Key Validation for Agent[{0}]", this.reqDataObj.AgentGuid);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to perform Site Key Validation for agent[{1}]. Error {2}", MethodBase.GetCurrentMethod().Name, this.reqDataObj.AgentGuid, ex.Message);
                if (this.erh != null)
                {
                    HandleSiteKeyValidatingFailure(this.erh);
                }

                return false;
            }
        }

        /// <summary>
        /// Each line is split on '=', and only lines with exactly one '=' are kept: HPL=abc maps
        /// HPL to abc, while a=b=c or a line with no '=' is skipped. A repeated key keeps its last
        /// value, and a missing file gives an empty map.
        /// </summary>
        private Dictionary<string, string> GetFileContent(string filename)
        {
            var fields = new Dictionary<string, string>();
            if (File.Exists(filename))
            {
                var allLines = File.ReadAllLines(filename);
                foreach (string currLine in allLines)
                {
                    var pair = currLine.Split('=');
                    if (pair.Length == 2)
                    {
                        fields[pair[0]] = pair[1];
                    }
                }
            }

            return fields;
        }
    }
}
