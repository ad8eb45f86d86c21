/*
 * Asset view of a machine: identity, group, agent version, working directory, workgroup or domain,
 * OS, online status and login names, with nested IpInfo and AssetAudit objects.
 */
using Belnetia.Pridavex.Api.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class Asset
    {
        public string MachineId { get; set; }
        public string GroupName { get; set; }
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string AgentVersion { get; set; }
        public string WorkingDirectory { get; set; }
        public string WorkGroupDomainName { get; set; }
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
