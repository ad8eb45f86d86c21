/*
 * One agent log entry: a numeric event time and its text.
 */
namespace Belnetia.Pridavex.Api.Models
{
  public class AgentLog
  {
    public long EventTime { get; set; }
    public string Info { get; set; }
  }

}
