/*
 * Describes one expansion slot of an agent and wraps a counted list of slots in the ResultInfo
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
    public class Slot
    {
        public string Description { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// All slot details, usage included, are strings with no fixed set of values.
        /// </summary>
        public string CurentUsage { get; set; }
        public string SlotId { get; set; }
        public string AgentGuid { get; set; }
    }

    public class SlotList : ResultInfo
    {
        public int Total { get; set; }
        public IList<Slot> Slots { get; set; }
    }
}
