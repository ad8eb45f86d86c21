/*
 * Holds one agent's data status: a string id, an expiry flag, an integer status code, optional
 * event and update times, and a partition.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class AgentDataStatus
    {
        public string Id { get; set; }

        public bool IsExpired { get; set; }

        public int DataStatus { get; set; }

        public DateTime? EventDate { get; set; }

        public DateTime? UpdateTime { get; set; }

        public decimal PartitionId { get; set; }
    }
}
