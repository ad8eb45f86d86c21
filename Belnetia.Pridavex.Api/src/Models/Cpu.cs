/*
 * Holds the processor summary for one agent and a counted list of them inside the ResultInfo
 * envelope.
 */
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
   public class Cpu
    {
        public string Description { get; set; }
        /// <summary>
        /// Speed and count are strings while RamMBytes is an int, so callers parse the first two
        /// before doing arithmetic.
        /// </summary>
        public string SpeedMhz { get; set; }
        public string CpuCount { get; set; }
        public int RamMBytes { get; set; }
        public string AgentGuid { get; set; }
    }
    public class CpuList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Cpu> Cpus { get; set; }
    }
}
