/*
 * Two ResultInfo wrappers, each with a Total and a MatchList, one typed for admin hits and one for
 * agent hits.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class QuickSearchAdminResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<QuickSearchAdmin> MatchList { get; set; }
  }

  public class QuickSearchAgentResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<QuickSearchAgent> MatchList { get; set; }
  }

}
