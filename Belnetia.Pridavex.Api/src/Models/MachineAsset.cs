/*
 * Gathers the identity, hardware, network and operating system summary of one agent machine into a
 * flat record, and offers two envelopes: one machine, or a counted list. Nearly all values are
 * strings, including numeric ones such as memory size, time zone offset and partition id, so
 * clients parse them as needed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class MachineAsset
    {
        public string GroupId { get; set; }
        public string AgentGuid { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// GroupGuid is a decimal, unlike GroupId and the other fields, so it serializes as a
        /// number.
        /// </summary>
        public decimal GroupGuid { get; set; }
        public string Manufacturer { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string SysSerialNumber { get; set; }
        public string ChassisSerialNum { get; set; }
        public string ChassisAssetTag { get; set; }
        public string BusSpeed { get; set; }
        public string MaxMemorySize { get; set; }
        public string MaxMemorySlots { get; set; }
        public string ChassisManufacturer { get; set; }
        public string ChassisType { get; set; }
        public string ChassisVersion { get; set; }
        public string MotherboardManufacturer { get; set; }
        public string MotherboardProductCode { get; set; }
        public string MotherboardVersion { get; set; }
        public string MotherboardSerialNumber { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string DnsServer1 { get; set; }
        public string DnsServer2 { get; set; }
        public string DnsServer3 { get; set; }
        public string DnsServer4 { get; set; }
        /// <summary>
        /// The DHCP and WINS enabled flags are strings, not bools, so compare them by the text they
        /// hold.
        /// </summary>
        public string DhcpEnabled { get; set; }
        public string DhcpServer { get; set; }
        public string WinsEnabled { get; set; }
        public string PrimaryWinsServer { get; set; }
        public string SecondaryWinsServer { get; set; }
        public string ConnectionGatewayIp { get; set; }
        public string Ipv6Address { get; set; }
        public string OsType { get; set; }
        public string OsInfo { get; set; }
        public string MajorVersion { get; set; }
        public string MinorVersion { get; set; }
        public string MacAddress { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// TzOffsetMin is a string, so parse it to an int before adding minutes to a time.
        /// </summary>
        public string TzOffsetMin { get; set; }
        public string AgentInstGuid { get; set; }
        /// <summary>
        /// PartitionId is a string here, whereas Group holds it as a decimal and DeviceQuery binds
        /// it as DbType.Decimal, so convert it when passing between them.
        /// </summary>
        public string PartitionId { get; set; }
    }

    public class MachineAssetResult : ResultInfo
    {
        public MachineAsset Machine { get; set; }
    }

    public class MachineAssetList : ResultInfo
    {
        /// <summary>
        /// Total is set separately from Assets.Count, so whoever fills the list sets both.
        /// </summary>
        public int Total { get; set; }
        public IList<MachineAsset> Assets { get; set; }
    }
}
