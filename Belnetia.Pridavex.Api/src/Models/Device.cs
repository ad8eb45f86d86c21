/*
 * Defines a device record of SNMP and operating system identification fields and two result
 * envelopes: one holds a single device for the detail view, the other a page of devices with the
 * counters a paged table needs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class Device
	{
		public string AssetGuid { get; set; }
		public string DisplayName { get; set; }
		public string GroupName { get; set; }
		public string AssetType { get; set; }
		public string ParentAssetType { get; set; }
		public string SnmpAgentId { get; set; }
		public string SnmpName { get; set; }
		public string DeviceName { get; set; }
		public string Manufacturer { get; set; }
		public string OSType { get; set; }
		public string OSInfo { get; set; }
		public string OSVendor { get; set; }
		public string OSAccuracy { get; set; }
		public string OSGen { get; set; }
		public string MacAddress { get; set; }
		public string IpAddress { get; set; }
		/// <summary>
		/// Kept as a string, not a number, so parse it before comparing times.
		/// </summary>
		public string LastGetEpoch { get; set; }
	}

	/// <summary>
	/// returned from device detail
	/// </summary>
	public class DeviceResult : ResultInfo
	{
		public Device device { get; set; }
	}

	/// <summary>
	/// returned from device list. Same structure as device list plus others for paging
	/// </summary>
	public class DeviceListResult : ResultInfo
	{
		/// <summary>
		/// The lower-case names data, recordsTotal, recordsFiltered and draw match the reply format
		/// of jQuery DataTables server-side processing, so their casing must stay as it is.
		/// </summary>
		public IList<Device> data { get; set; }
		public int recordsTotal { get; set; }
		public int recordsFiltered { get; set; }
		public int draw { get; set; }
	}
}
