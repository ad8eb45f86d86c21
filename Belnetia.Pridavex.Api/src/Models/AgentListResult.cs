/*
 * Agent list response carrying two agent lists plus recordsTotal, recordsFiltered and draw
 * counters beside the ResultInfo fields.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentListResult : ResultInfo
    {
        public IList<Agent> agents { get; set; }
        public IList<Agent> data { get; set; }
        public int recordsTotal { get; set; }
        public int recordsFiltered { get; set; }
        public int draw { get; set; }
    }
}
