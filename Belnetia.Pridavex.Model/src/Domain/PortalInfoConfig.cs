/*
 * Portal configuration row holding a key, name, creation date and install settings, tied to a
 * decimal parent id and a partition.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class PortalInfoConfig
    {
        public Guid Id { get; set; }

        public decimal ParentId { get; set; }

        public string Name { get; set; }

        public string PortalKey { get; set; }

        public DateTime? CreateDate { get; set; }

        public int AutoInstall { get; set; }

        public int InstallType { get; set; }

        public decimal PartitionId { get; set; }
    }
}
