/*
 * Holds one snapshot of plugin state for a server, keyed by a Guid and a decimal KServerGuid. It
 * carries the latest version string, a set of integer tallies and two optional timestamps.
 */
using System;

namespace Belnetia.RMM.Metrics.Models
{
    public class PridavexPluginInfo
    {
        public Guid Id { get; set; }
        public decimal KServerGuid { get; set; }
        public string LatestVersion { get; set; }
        /// <summary>
        /// The tallies from here on are plain ints, so each starts at zero unless a caller sets it.
        /// </summary>
        public int Installed { get; set; }
        public int Installing { get; set; }
        public int Uninstalling { get; set; }
        public int InstallFailures { get; set; }
        public int UninstallFailures { get; set; }
        public int RegistryFailures { get; set; }
        public int InvalidSiteKeys { get; set; }
        public int NoSiteKeys { get; set; }
        public int Uninstalled { get; set; }
        public int ApiEnabled { get; set; }
        public int NotResponding { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public DateTime? LastApiStatusCall { get; set; }
        public int MIDCollisions { get; set; }
    }
}
