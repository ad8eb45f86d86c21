/*
 * One legacy remote control session entry, with numeric times and duration, a preformatted
 * duration string, a type code and the admin name.
 */
namespace Belnetia.Pridavex.Api.Models
{
  public class LegacyRemoteControlLog
  {
    public long EventTime { get; set; }
    public int Duration { get; set; }
    public long StartTime { get; set; }
    public string FormattedDuration { get; set; }
    public string Info { get; set; }
    public int Type { get; set; }
    public string AdminName { get; set; }
  }
}
