/*
 * Request shapes for dashlet changes: setting one dashlet's visibility, or moving one from a start
 * index to an end index.
 */
namespace Belnetia.Pridavex.Data.Models
{
  public class HideDashlet
  {
    public int DashletId { get; set; }

    public bool Visible { get; set; }
  }

  public class PositionDashlet
  {
    public int DashletId { get; set; }

    public int StartIndex { get; set; }

    public int EndIndex { get; set; }
  }
}
