/*
 * Paged event log search criteria for one agent, extending ResultPager with a start time and with
 * text, type and category filters.
 */
using System;
using System.ComponentModel;
using Belnetia.Pridavex.Common.Models;
using Newtonsoft.Json;
namespace Belnetia.Pridavex.Api.Models
{
    public class AgentEventLogSearch : ResultPager
    {
        public string AgentGuid { get; set; }
        public DateTime StartTime { get; set; }

        [DefaultValue("")]
        public string Search { get; set; }

        [DefaultValue("")]
        public string  EventLogType { get; set; }

        [DefaultValue("")]
        public string EventLogCategory { get; set; }
    }
}
