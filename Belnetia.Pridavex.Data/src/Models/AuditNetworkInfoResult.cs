/*
 * Carries one machine's audited network settings as text: IPv4 and IPv6 addresses, default
 * gateway, subnet mask and connection gateway IP, inside a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using Belnetia.Pridavex.Common.Models;

  public class AuditNetworkInfoResult : ResultInfo
  {
    public string Ipv4Address { get; set; }

    public string Ipv6Address { get; set; }

    public string DefaultGateway { get; set; }

    public string SubnetMask { get; set; }

    public string ConnectionGatewayIp { get; set; }
  }
}
