/*
 * Holds one raised alert: its time, agent, partition and catalog alert id, which delivery actions
 * apply, and the email recipients, subject and body.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    /// <summary>
    /// The monitor alert entity
    /// </summary>
    public class MonitorAlert
    {
        public long Id { get; set; }
        public DateTime EventDateTime { get; set; }
        /// <summary>
        /// AgentGuid is a decimal here, unlike the string AgentGuid in ClientStatus.
        /// </summary>
        public decimal AgentGuid { get; set; }
        public decimal PartitionId { get; set; }
        public int AlertId { get; set; }

        public bool CreateAlarm { get; set; }
        public bool CreateTicket { get; set; }
        public bool CreateEmail { get; set; }
        public bool RunScript { get; set; }
        public int ScriptId { get; set; }

        public string EmailAddresses { get; set; }
        public string AlertSubject { get; set; }
        public string AlertBody { get; set; }
    }
}
