/*
 * Holds server and database details. Every value is a string except the ActiveDesks and MaxDesks
 * counts.
 */
namespace Belnetia.Pridavex.Model
{
    public class ServerInfo
    {
        // Version information through SQL query.
        public string VsaVersion { get; set; }
        public string VsaPatchLevel { get; set; }
        // Applicable if using portable database (embedded)
        public string ServerName { get; set; }
        public string ServerIp { get; set; }
        /// <summary>
        /// These two counts are the only numeric fields in the type.
        /// </summary>
        public int ActiveDesks { get; set; }
        public int MaxDesks { get; set; }
        public string ListenPort { get; set; }
        public string IpAddress { get; set; }
        public string WebServerAddress { get; set; }
        public string OsInfo { get; set; }
        public string KServerGuid { get; set; }
        public string KServerPath { get; set; }
        /// <summary>
        /// Kept as a string rather than DateTime, so its format is whatever the source supplied.
        /// </summary>
        public string LicExpirationDate { get; set; }
        //Stuff not in portable database application.
        public string SqlVersion { get; set; }
        /// <summary>
        /// Size is kept as text, so no unit or numeric form is enforced.
        /// </summary>
        public string SqlDbSize { get; set; }
        public string SqlServerName { get; set; }

    }
}
