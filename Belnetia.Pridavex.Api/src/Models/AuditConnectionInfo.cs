/*
 * Carries login and check-in details for one audited machine, pairing each value with a Label
 * string, and wraps it in a ResultInfo-based result.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class AuditConnectionInfo
    {
        public string CurrentLogin { get; set; }
        public string CurrentLoginLabel { get; set; }
        public string LastLoggedOnUser { get; set; }
        public string LastLoggedOnUserLabel { get; set; }
        /// <summary>
        /// Stored as a long beside LastCheckinLabel; nothing here converts one into the other.
        /// </summary>
        public long LastCheckin { get; set; }
        public string LastCheckinLabel { get; set; }
        public long FirstCheckin { get; set; }
        public string FirstCheckinLabel { get; set; }
        public long LastReboot { get; set; }
        public string LastRebootLabel { get; set; }
    }
    public class AuditConnectionInfoResult : ResultInfo
    {
        public AuditConnectionInfo Data { get; set; }
    }
}
