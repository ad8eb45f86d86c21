/*
 * Describes one printer found on an agent and a counted list of printers in the ResultInfo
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
    public class Printer
    {
        public string PrinterName { get; set; }
        public string PortName { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Status and Attributes are raw int codes, and no decoding of them is defined here.
        /// </summary>
        public int Status { get; set; }
        public int Attributes { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class PrinterList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Printer> Printers { get; set; }
    }
}
