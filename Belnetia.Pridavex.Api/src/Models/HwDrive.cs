/*
 * Describes one hardware drive reported by an agent and wraps a counted list of them in the
 * ResultInfo envelope.
 */
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class HwDrive
    {
        public string Manufacturer { get; set; }
        public string ProductName { get; set; }
        public string Revision { get; set; }
        /// <summary>
        /// DeviceType is a raw int code, and no mapping to names is defined here.
        /// </summary>
        public int DeviceType { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class HwDriveList : ResultInfo
    {
        public int Total { get; set; }
        public IList<HwDrive> HwDrives { get; set; }
    }
}
