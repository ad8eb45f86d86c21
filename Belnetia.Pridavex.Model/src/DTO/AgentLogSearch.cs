/*
 * Filter for a paged agent log query, extending ResultPager with an agent id, a start time and a
 * search text.
 */
using System.ComponentModel;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Model.DTO
{
    /// <summary>
    /// DTO for ConfigLog related API
    /// </summary>
    public class AgentLogSearch : ResultPager
    {
        public string AgentGuid { get; set; }
        public System.DateTime StartTime { get; set; }
        /// <summary>
        /// This attribute is metadata only, so Search still starts as null unless it is set.
        /// </summary>
        [DefaultValue("")]
        public string Search { get; set; }
    }
}
