/*
 * Machine detail record, plus a ResultInfo wrapper that lists machines under Machines with a
 * Total. The wrapper sits in a second block of the same namespace, so both classes end up in
 * Belnetia.Pridavex.Api.Models.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    /// <summary>
    /// Shares its field set with DeviceInfo, except AlarmCount and TicketCount here and
    /// WorkgroupName and Country there; a change to one class is not carried over to the other.
    /// </summary>
    public class MachineInfo
    {
        /// <summary>
        /// The empty constructor leaves every property at its default: null strings and zero
        /// numbers.
        /// </summary>
        public MachineInfo()
        {
           
        }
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
        public string  ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public string ContactNotes { get; set; }
        public string Manufacturer { get; set; }
        public string DnsServerIp1 { get; set; }
        public string DnsServerIp2 { get; set; }
        public string OsInfo { get; set; }
        public string PrimaryWinsServer { get; set; }
        public int OnlineStatus { get; set; }
        public string ToolTipNotes { get; set; }
        public int AlarmCount { get; set; }
        public int TicketCount { get; set; }
    }
}

namespace Belnetia.Pridavex.Api.Models
{
    public class MachineInfoResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<MachineInfo> Machines { get; set; }
    }
}
