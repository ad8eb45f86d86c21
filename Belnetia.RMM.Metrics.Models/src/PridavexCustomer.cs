/*
 * Describes one customer record: a Guid key, a decimal KServerGuid, a name, current and
 * first-install version strings, and optional create and update times.
 */
using System;

namespace Belnetia.RMM.Metrics.Models
{
    public class PridavexCustomer
    {
        public Guid Id { get; set; }
        public decimal KServerGuid { get; set; }
        public string Name { get; set; }
        public string CurrentVersion { get; set; }
        public DateTime? CreateDateTime { get; set; }
        public DateTime? UpdateDateTime { get; set; }
        public string FirstInstallVersion { get; set; }
    }
}
