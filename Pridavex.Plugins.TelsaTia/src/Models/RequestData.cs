/*
 * Holds request details about an agent, an admin, a script run and its result file, a session, a
 * partition and free-form data.
 */
namespace Pridavex.Plugins.TelsaTia.Models
{
    public class RequestData
    {
        /// <summary>
        /// AgentGuid and PartitionId are strings here, whereas the alert helper takes them as
        /// decimals.
        /// </summary>
        public string AgentGuid { get; set; }

        public string AgentName { get; set; }

        public string AdminName { get; set; }

        public int ScriptId { get; set; }

        public string ScriptName { get; set; }

        public string ScriptResult { get; set; }

        public string ScriptResultFileName { get; set; }

        public string FileName { get; set; }

        public int AppSessionId { get; set; }

        public int AdminId { get; set; }

        public string PartitionId { get; set; }

        public string Data { get; set; }

        public string NetworkScheduleId { get; set; }

        public int BelnetiaIsInstalled { get; set; }
    }
}
