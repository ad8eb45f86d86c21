/*
 * Records one configuration change: when it happened, which admin id made it, which table it
 * touched, and the old and new values as strings.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ConfigLog
    {
        public decimal PartitionId { get; set; }

        public long Id { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public int AdminId { get; set; }

        public string TableName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }
}
