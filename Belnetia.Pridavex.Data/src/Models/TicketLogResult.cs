/*
 * Ticket log rows with reference, last-modified value, summary, assignee and status; a ResultInfo
 * result with a total; and a search request keyed by agent.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class TicketLog
  {
      public string TicketRef { get; set; }
      public long LastModified { get; set; }
      public string Summary { get; set; }
      public string Assignee { get; set; }
      public string Status { get; set; }

  }
  public class TicketLogResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<TicketLog> Data { get; set; }
  }
    public class LogSearch
    {
        public string AgentGuid { get; set; }
        /// <summary>
        /// DefaultValue is metadata only and does not set Search, which stays null unless it is
        /// assigned.
        /// </summary>
        [System.ComponentModel.DefaultValue("")]
        public string Search { get; set; }
    }
}
