/*
 * Describes one port connection of an agent and wraps a counted list of ports in the ResultInfo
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
    public class Port
    {
        /// <summary>
        /// Every field is text, and no enum constrains PortType or ExternalConType.
        /// </summary>
        public string InternalRef { get; set; }
        public string ExternalRef { get; set; }
        public string ExternalConType { get; set; }
        public string PortType { get; set; }
        public string AgentGuid { get; set; }
    }

    public class PortList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Port> Ports { get; set; }
    }
}
