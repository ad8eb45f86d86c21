/*
 * Agent search hit that adds OS type, alarm and ticket counts, integer module indicators,
 * priority, online status and current login to the QuickSearch fields.
 */
namespace Belnetia.Pridavex.Api.Models
{
  public class QuickSearchAgent : QuickSearch
  {
    public string OsType { get; set; }
    public int AlarmCount { get; set; }
    public int TicketCount { get; set; }
    public int Monitoring { get; set; }
    public int Patching { get; set; }
    public int Auditing { get; set; }
    public int BackingUp { get; set; }
    public int Security { get; set; }
    public int PriorityAgent { get; set; }
    public int OnlineStatus { get; set; }
    public string CurrentLogin { get; set; }

  }
}
