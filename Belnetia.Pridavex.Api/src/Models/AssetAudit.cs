/*
 * Gathers the audited categories of one asset into a single object, one list per category, and
 * wraps a set of such audits in a ResultInfo-based result. Each list holds one of the per-category
 * model types defined alongside it, such as Cpu, Disk or UserAccount.
 */
using System.Collections.Generic;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    /// <summary>
    /// Plain container with no behavior and no constructor, so any list stays null until a caller
    /// assigns it.
    /// </summary>
    public class AssetAudit
    {
        public IList<Cpu> Cpus { get; set; }
        public IList<Application> Apps { get; set; }
        public IList<DiskPartition> DiskPartitions { get; set; }
        public IList<Disk> Disks { get; set; }
        public IList<HwDrive> HwDrives { get; set; }
        public IList<HwPci> HwPcis { get; set; }
        public IList<License> Licenses { get; set; }
        public IList<OnBoard> OnBoards { get; set; }
        public IList<Port> Ports { get; set; }
        public IList<Printer> Printers { get; set; }
        public IList<SecurityApp> SecurityApps { get; set; }
        public IList<Share> Shares { get; set; }
        public IList<SharePerm> SharePerms { get; set; }
        public IList<Simm> Simms { get; set; }
        public IList<Slot> Slots { get; set; }
        public IList<Slot> SmBios { get; set; }
        public IList<StartupApp> StartupApps { get; set; }
        public IList<UserAccount> UserAccounts { get; set; }
    }

    public class AssetResult : ResultInfo
    {
        /// <summary>
        /// One response can carry several audits, each with its own per-category lists.
        /// </summary>
        public IList<AssetAudit> Assets { get; set; }
    }
}
