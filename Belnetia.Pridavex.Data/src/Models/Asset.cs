using Belnetia.Pridavex.Api.Models;

namespace Belnetia.Pridavex.Data.Models
{
    /// <summary>
    /// Placeholder for agent IP and details according to start.js grid.
    /// </summary>
    public class Asset
    {
        /// <summary>
        /// Hash, agent GUID, machine ID
        /// </summary>
        public string MachineId { get; set; }
        public string GroupName { get; set; }
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string AgentVersion { get; set; }
        public string WorkingDirectory { get; set; }
        public string WorkGroupDomainName { get; set; }
        /// <summary>
        /// Constant, like --> Windows
        /// </summary>
        public string OsType { get; set; }
        public string OsInfo { get; set; }
        public string CurrentUser { get; set; }
        public string OnlineStatus { get; set; }
        public IpInfo IpInformation { get; set; }
        public string ComputerName { get; set; }
        public string LoginName { get; set; }
        public string LastLoginName { get; set; }
        public AssetAudit AuditInfo { get; set; }
    }
}
