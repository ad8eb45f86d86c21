/*
 * Data shapes for an administrator's dashlet list: each dashlet's id, title, order and visibility,
 * wrapped in a ResultInfo result with a total count and operator type.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AdminDashlet
  {
    public int DashletId { get; set; }

    public string Title { get; set; }

    public int ListOrder { get; set; }

    public bool Visible { get; set; }
  }

  public class AdminDashletResult : ResultInfo
  {
    public int Total { get; set; }

    public string OperatorType { get; set; }

    public IList<AdminDashlet> Data { get; set; }
  }
}
