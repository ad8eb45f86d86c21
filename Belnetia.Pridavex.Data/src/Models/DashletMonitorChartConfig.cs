/*
 * Settings for a monitor chart dashlet: agent, start time, duration, monitor set name and session
 * id.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System;

  public class DashletMonitorChartConfig
  {
    public string AgentGuid { get; set; }

    public DateTime StartTime { get; set; }

    public int Duration { get; set; }

    public string MonitorSetName { get; set; }
    public string SessionId { get; set; }
  }
}
