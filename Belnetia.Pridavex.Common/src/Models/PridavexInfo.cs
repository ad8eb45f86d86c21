/*
 * Collects server status details: version and patch level strings, server name and addresses,
 * active and maximum desk counts, listen port, OS info, server identifier and path, license
 * expiration, and SQL Server version, database size and server name.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    public class PridavexInfo
    {
        public string VsaVersion { get; set; }
        public string VsaPatchLevel { get; set; }

        public string ServerName { get; set; }

        public string ServerIp { get; set; }
        public int ActiveDesks { get; set; }
        public int MaxDesks { get; set; }

        public string ListenPort { get; set; }

        public string IpAddress { get; set; }

        public string WebServerAddress { get; set; }
        public string OsInfo { get; set; }
        public string KServerGuid { get; set; }
        public string KServerPath { get; set; }
        public string LicExpirationDate { get; set; }

        public string SqlVersion { get; set; }

        public string SqlDbSize { get; set; }

        public string SqlServerName { get; set; }

        public IList<DbTableRowCounts> TableCounts { get; set; }
    }

    /// <summary>
    /// A row for TableCounts: an integer key paired with a long count value.
    /// </summary>
    public class DbTableRowCounts
    {
        public int Key { get; set; }
        public long Value { get; set; }
    }
}
