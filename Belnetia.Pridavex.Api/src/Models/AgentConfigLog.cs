/*
 * A single agent configuration log entry: an event time and its text.
 */
namespace Belnetia.Pridavex.Api.Models
{
    public class AgentConfigLog
    {
        public AgentConfigLog()
        {

        }
        public long EventTime { get; set; }
        public string Info { get; set; }
    }
}
