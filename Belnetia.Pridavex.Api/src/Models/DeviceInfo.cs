/*
 * Device detail record and its ResultInfo wrapper, which carries a single Device rather than a
 * list. Nearly every field is a string; OnlineStatus is an int here, unlike Agent, where it is
 * numeric text parsed on demand.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    /// <summary>
    /// Shares its field set with MachineInfo, except WorkgroupName and Country here and AlarmCount
    /// and TicketCount there; a change to one class is not carried over to the other.
    /// </summary>
    public class DeviceInfo
    {
        public string AgentGuid { get; set; }
        public string DisplayName { get; set; }
        public string GroupName { get; set; }
        public string AdminContact { get; set; }
        public string CurrentLogin { get; set; }
        public string ComputerName { get; set; }
        public string DnsName { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string DomainName { get; set; }
        public string IpAddress { get; set; }
        public string IpV6Address { get; set; }
        public string MacAddress { get; set; }
        public string Department { get; set; }
        public string Location { get; set; }
        public string DefaultGateway { get; set; }
        public string ConnectionGateway { get; set; }
        public string LastLoggedOnUser { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public string ContactNotes { get; set; }
        public string Manufacturer { get; set; }
        public string DnsServerIp1 { get; set; }
        public string DnsServerIp2 { get; set; }
        public string OsInfo { get; set; }
        public string PrimaryWinsServer { get; set; }
        /// <summary>
        /// Held as an int, so no parsing step like the one in Agent.StatusIcon applies.
        /// </summary>
        public int OnlineStatus { get; set; }
        public string ToolTipNotes { get; set; }
        public string WorkgroupName { get; set; }
        public string Country { get; set; }

    }

    public class DeviceInfoResult : ResultInfo
    {
        public DeviceInfo Device { get; set; }
    }

}
