/*
 * Base procedure record with name, script id, description, admin and last execution time as a
 * number.
 */
using Belnetia.Pridavex.Api.Helpers;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentProcedure
    {
        public string Name { get; set; }
        public int ScriptId { get; set; }
        public string Description { get; set; }
        public string Admin { get; set; }
        public long LastExecution { get; set; }
    }
}
