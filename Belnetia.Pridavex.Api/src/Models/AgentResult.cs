/*
 * Agent list with a Total count on top of ResultSqlInfo.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class AgentResult : ResultSqlInfo
  {
    public int Total { get; set; }
    public IList<Agent> Data { get; set; }
  }
}
