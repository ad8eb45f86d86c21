/*
 * Describes one logical drive of an audited agent and a counted list of drives in the ResultInfo
 * envelope.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class Disk
    {
        public string DriveLetter { get; set; }
        /// <summary>
        /// FreeMb and TotalMb are whole ints, so used space is TotalMb minus FreeMb, for example
        /// 500 - 120 = 380.
        /// </summary>
        public int FreeMb { get; set; }
        public int TotalMb { get; set; }
        public string Type { get; set; }
        public string VolumeName { get; set; }
        public string FormatType { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class DiskList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Disk> Disks { get; set; }
    }
}
