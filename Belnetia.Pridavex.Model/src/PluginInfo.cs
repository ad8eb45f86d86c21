/*
 * Plugin summary for one customer: the latest version, integer totals per install state,
 * API-enabled and not-responding totals, and a creation time.
 */
using System;

namespace Belnetia.Pridavex.Model
{
    public  class PluginInfo
    {
        public long Id { get; set; }

        public decimal CustomerId { get; set; }

        public string LatestVersion { get; set; }

        public int Installed { get; set; }

        public int Installing { get; set; }

        public int Uninstalling { get; set; }

        public int IntallFailures { get; set; }

        public int UninstallFailures { get; set; }

        public int ApiEnabled { get; set; }

        public int NotResponding { get; set; }

        public DateTime CreateDateTime { get; set; }
    }
}
