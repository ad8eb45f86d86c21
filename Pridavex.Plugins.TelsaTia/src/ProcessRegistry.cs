using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Managers;
using Belnetia.Pridavex.Data.Helpers;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// The Windows sibling of ProcessPlist: the endpoint's status and active threats that the agent procedure
    /// returns from its registry, as "reg query &lt;key&gt; /s" prints them: a line "HKEY_...\&lt;key&gt;" starts a key,
    /// each indented line "name    REG_type    data" is one of its values (REG_DWORD an int, REG_QWORD a long,
    /// both in hex; any other type its text).
    /// </summary>
    public class ProcessRegistry : ProcessPlist
    {
        private static readonly NLog.ILogger Logger = NLoggerFactory.LoggerInstance(typeof(ProcessRegistry).FullName);

        private static readonly Regex ValueLine = new Regex(@"^\s+(.+?)\s+(REG_\w+)(?:\s+(.*))?$");

        /// <summary>
        /// registrystatus.log: the values of the endpoint's status, named as the plist's PRODUCTSTATUS and HOSTINFO
        /// keys; stored as the plist's status is.
        /// </summary>
        public bool ConsumeRegistryStatus(string agentGuid, string partitionId, string file)
        {
            return ConsumePlistStatus(agentGuid, partitionId, file);
        }

        /// <summary>
        /// activethreats.log: one key per active threat, with the values EventTime (Unix time), FileName and
        /// Infection; each threat not yet in belnetia.ThreatHistory is added. False when the file is missing.
        /// </summary>
        public bool ConsumeRegistryThreats(string agentGuid, string partitionId, string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    Logger.Error($"Failed to consume Registry Threats File: {file}");
                    return false;
                }

                foreach (var threat in ReadKeys(file))
                {
                    if (!threat.TryGetValue("FileName", out var fileName))
                    {
                        continue;
                    }

                    threat.TryGetValue("EventTime", out var eventTime);
                    threat.TryGetValue("Infection", out var infection);
                    BelnetiaApiHelper.StoreThreat(Convert.ToDecimal(agentGuid), Utility.FromUnixTime(Convert.ToInt64(eventTime)), Convert.ToString(fileName), Convert.ToString(infection ?? ""));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to consume Registry Threats File. Error {0}", ex.Message);
                return false;
            }
        }

        /// <summary>The status values set on the plist's classes by name, as ParsePlistStatus does; null when the file is missing.</summary>
        protected override ApplePlist ParseStatus(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            var applePlist = new ApplePlist { ProductStatus = new EndpointStatus(), HostInfo = new EndpointInfo() };
            foreach (var key in ReadKeys(file))
            {
                foreach (var value in key)
                {
                    typeof(EndpointStatus).GetProperty(value.Key)?.SetValue(applePlist.ProductStatus, value.Value, null);
                    typeof(EndpointInfo).GetProperty(value.Key)?.SetValue(applePlist.HostInfo, value.Value, null);
                }
            }

            return applePlist;
        }

        /// <summary>The file's keys, each with its values by name.</summary>
        private static List<Dictionary<string, object>> ReadKeys(string file)
        {
            var keys = new List<Dictionary<string, object>>();
            foreach (var line in File.ReadAllLines(file))
            {
                if (line.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                {
                    keys.Add(new Dictionary<string, object>());
                    continue;
                }

                var m = ValueLine.Match(line);
                if (!m.Success || keys.Count == 0)
                {
                    continue;
                }

                var data = m.Groups[3].Value.Trim();
                switch (m.Groups[2].Value)
                {
                    case "REG_DWORD":
                        keys[keys.Count - 1][m.Groups[1].Value] = Convert.ToInt32(data, 16);
                        break;
                    case "REG_QWORD":
                        keys[keys.Count - 1][m.Groups[1].Value] = Convert.ToInt64(data, 16);
                        break;
                    default:
                        keys[keys.Count - 1][m.Groups[1].Value] = data;
                        break;
                }
            }

            return keys;
        }
    }
}
