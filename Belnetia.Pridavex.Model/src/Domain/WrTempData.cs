/*
 * Row of a temporary name/value table: one name with two value slots, optional creation and expiry
 * times, and a partition id.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    /// <summary>
    /// Map Temp Data table 
    /// </summary>
    public class WrTempData
    {
        public Int64 Id { get; set; }
        public string TempName { get; set; }
        public string TempValue { get; set; }
        public string TempValue2 { get; set; }

        public DateTime? ExpireDate { get; set; }

        public DateTime? CreationDate { get; set; }

        public decimal PartitionId { get; set; }
    }
}
