/*
 * A portal record with its org, site, key, install settings and validity flag, plus the clients
 * assigned to it.
 */
using System;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Model.Domain
{
    public class PortalInfo
    {
        public PortalInfo()
        {
            // Starts as an empty collection, so clients can be added to a new portal without a
            // null check. Each Client points back to its portal through its PortalInfo and
            // PortalInfoId properties.
            Clients = new System.Collections.ObjectModel.Collection<Client>();
        }
        public Guid Id { get; set; }

        public decimal PartitionId { get; set; }
        public string OrgId { get; set; }

        public string SiteId { get; set; }

        public string Name { get; set; }

        public string PortalKey { get; set; }
        public DateTime? CreateDate { get; set; }

        public int InstallType { get; set; } 
        public int AutoInstall { get; set; }

        public int IsValid { get; set; }

        /// <summary>
        /// sets the list of clients assigned to the portal
        /// </summary>
        public virtual ICollection<Client> Clients { get; set; }
    }
}
