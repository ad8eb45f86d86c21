/*
 * Quick search hit: the type, id and name of the matched item, with a list of MatchInfo entries
 * that give a linked id, field and value.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
  public class QuickSearch
  {
    public string Type { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
    public IList<MatchInfo> MatchInfoList { get; set; }
  }

  public class MatchInfo
  {
    public string LinkId { get; set; }
    public string Field { get; set; }
    public string Value { get; set; }
  }
}
