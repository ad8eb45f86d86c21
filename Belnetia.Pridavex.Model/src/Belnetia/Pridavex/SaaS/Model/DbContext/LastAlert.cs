/*
 * Holds one row pairing a partition, an agent, an alert id and the date and time of that alert.
 */
using System;

namespace Belnetia.Pridavex.SaaS.Model.DbContext
{
    public class LastAlert
    {
        public decimal PartitionId { get; set; }

        public int AlertId { get; set; }

        public decimal AgentGuid { get; set; }

        public DateTime AlertDateTime { get; set; }
    }
}
