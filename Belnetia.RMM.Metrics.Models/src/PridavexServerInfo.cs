/*
 * Holds one snapshot of a server's setup, keyed by a Guid and a decimal KServerGuid. It records
 * the name, desk counts, version and patch level, addresses and listen port, OS and path, licence
 * expiry and SQL details.
 */
using System;

namespace Belnetia.RMM.Metrics.Models
{
    public class PridavexServerInfo
    {
        public Guid Id { get; set; }
        public decimal KServerGuid { get; set; }
        public DateTime? CreateDateTime { get; set; }

        public string ServerName { get; set; }
        public int ActiveDesks { get; set; }
        public int MaxDesks { get; set; }
        /// <summary>
        /// VsaVersion is an int, but the patch level and SqlDbSize are kept as strings.
        /// </summary>
        public int VsaVersion { get; set; }
        public string VsaPatchLevel { get; set; }
        public string ServerIp { get; set; }
        public int ListenPort { get; set; }
        public string IpAddress { get; set; }
        public string WebServerAddress { get; set; }
        public string OsInfo { get; set; }
        public string KServerPath { get; set; }
        public DateTime? LicExpirationDate { get; set; }
        public string SqlVersion { get; set; }
        public string SqlDbSize { get; set; }
        public string SqlServerName { get; set; }

    }
}
