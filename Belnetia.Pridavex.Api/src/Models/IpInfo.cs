/*
 * Returns the network settings for one agent directly as a ResultInfo subtype, without a separate
 * data wrapper.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class IpInfo : ResultInfo
	{
		public string IpV6Address { get; set; }
		public string IpAddress { get; set; }
		public string MacAddress { get; set; }
		public string SubnetMask { get; set; }
		public string DefaultGateway { get; set; }
		/// <summary>
		/// Up to four DNS servers are held in the fixed slots DnsServer1 to DnsServer4 rather than
		/// in a list.
		/// </summary>
		public string DnsServer1 { get; set; }
		public string DnsServer2 { get; set; }
		public string DnsServer3 { get; set; }
		public string DnsServer4 { get; set; }
		public string ConnectionGateway { get; set; }
		public string DefaultGatewayMacAddress { get; set; }
		public string AgentGuid { get; set; }
	}
}
