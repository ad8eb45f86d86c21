/*
 * One admin note on an agent, with event time, author and a ReadOnly flag, plus a result type that
 * adds Total and Data to the shared ResultInfo fields.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class AgentAdminNotes
  {
    public long EventTime { get; set; }
    public string Note { get; set; }
    public string AdminName { get; set; }
    public string Id { get; set; }
    public string AgentGuid { get; set; }
    public bool ReadOnly { get; set; }
  }

  public class AgentAdminNotesResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<AgentAdminNotes> Data { get; set; }
  }
}
