/*
 * Describes one memory module of an agent and wraps a counted list of them in the ResultInfo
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
    public class Simm
    {
        /// <summary>
        /// Size and speed are strings, so totalling installed memory means parsing each MemorySize
        /// first.
        /// </summary>
        public string MemorySize { get; set; }
        public string FormFactor { get; set; }
        public string DevLocation { get; set; }
        public string BankLocation { get; set; }
        public string MemoryType { get; set; }
        public string TypeDetail { get; set; }
        public string MemorySpeed { get; set; }
        public string AgentGuid { get; set; }
    }

    public class SimmList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Simm> Simms { get; set; }
    }
}
