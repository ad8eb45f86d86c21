/*
 * Wraps config log entries with a Total count on top of ResultInfo.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentConfigLogResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<AgentConfigLog> Data { get; set; }
    }
}
