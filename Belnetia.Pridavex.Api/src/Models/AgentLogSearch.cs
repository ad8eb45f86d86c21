/*
 * Paged agent log search criteria extending ResultPager with an agent, a start time and a search
 * text.
 */
using System;
using System.ComponentModel;
using Belnetia.Pridavex.Common.Models;
using Newtonsoft.Json;
namespace Belnetia.Pridavex.Api.Models
{
    public class AgentLogSearch : ResultPager
    {
        public string AgentGuid{ get; set; }
        public DateTime StartTime { get; set; }

        [DefaultValue("")]
        public string Search { get; set; }
    }
}
