/*
 * Describes one PCI device of an agent by its numeric identifiers and bus position, with a counted
 * list in the ResultInfo envelope.
 */
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class HwPci
    {
        /// <summary>
        /// The identifier and class values are plain ints with no formatting, so a client that
        /// shows hex converts them itself, for example 4096 becomes 0x1000.
        /// </summary>
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public int Revision { get; set; }
        public int BaseClass { get; set; }
        public int SubClass { get; set; }
        public int Bus { get; set; }
        public int Slot { get; set; }
        public string AgentGuid { get; set; }
        public int Locked { get; set; }
    }

    public class HwPciList : ResultInfo
    {
        public int Total { get; set; }
        public IList<HwPci> HwPcis { get; set; }
    }
}
