/*
 * Serves hardware and software audit data over Web API, either for one machine or for every
 * machine in a group. Each action creates a new AuditHelper and calls the matching list method
 * with a scope string. The string is "agentguid" when id is a machine's agent GUID and "group"
 * when it is a group id, so each pair of actions differs only in that string. None of these
 * actions takes a session id or resolves a session. All are GETs selected by their Get prefix,
 * with id read as a decimal from the route or query string.
 */
using System.Web.Http;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Controllers
{
    public class AuditController : ApiController
    {
        /// <summary>
        /// The scope is passed as a bare string, so the exact literals "agentguid" and "group" are
        /// what select per-machine or per-group data; the compiler does not check them.
        /// </summary>
        public MachineAssetList GetMachineAsset(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetMachineAssetList("agentguid", id);
        }
        // /Audit/GetMachineAssetByGroup
        // /Audit/GetMachineAssetByGroup/?id=93 returns group machine assets
        public MachineAssetList GetMachineAssetByGroup(decimal id) //group
        {
            // Same asset query scoped to a group: id is the group id, and the result comes back in
            // one MachineAssetList.
            var auditHelper = new AuditHelper();
            return auditHelper.GetMachineAssetList("group", id);
        }

        // /Audit/GetCpuList
        // /Audit/GetCpuList/?id=93 returns machine cpus
        public CpuList GetCpuList(decimal id) //Agentguid
        {  
            // A helper is created per call, so this controller keeps no data between requests.
            var auditHelper = new AuditHelper();
            return auditHelper.GetCpuList("agentguid", id);
        }
        //Audit/GetCpuListByGroup?id
        public CpuList GetCpuListByGroup(decimal id) //Group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetCpuList("group", id);
        }

        /// <summary>
        /// Disk and partition data are separate queries with separate result types, so a caller
        /// wanting both makes two requests.
        /// </summary>
        public DiskList GetDiskList(decimal id) //Agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetDiskList("agentguid", id);
        }

        public DiskList GetDiskListByGroup(decimal id) //Group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetDiskList("group", id);
        }

        /// <summary>
        /// Hardware drive list, a separate call from GetDiskList with its own result type.
        /// </summary>
        public HwDriveList GetHwDriveList(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetHwDriveList("agentguid", id);
        }

        public HwDriveList GetHwDriveListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetHwDriveList("group", id);
        }

        /// <summary>
        /// License entries for one agent; the ByGroup twin below returns the same LicenseList type
        /// for a group.
        /// </summary>
        public LicenseList GetLicenseList(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetLicenseList("agentguid", id);
        }
        public LicenseList GetLicenseListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetLicenseList("group", id);
        }

        /// <summary>
        /// Startup application list for one agent; the group twin follows directly.
        /// </summary>
        public StartupAppList GetStartupApps(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetStartupAppList("agentguid", id);
        }
        public StartupAppList GetStartupAppsByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetStartupAppList("group", id);
        }

        // /Audit/GetPrinterList
        // /Audit/GetPrinterList?id=93 returns machine printers
        public PrinterList GetPrinterList(decimal id) //Agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetPrinterList("agentguid", id);
        }

        // /Audit/GetPrinterListByGroup
        // Audit/GetPrinterListByGroup?id=10000 returns all pridavex machines printers according to this group
        public PrinterList GetPrinterListByGroup(decimal id) //group
        {
            // As the route note above says, a group id returns printers for the machines in that
            // group within a single PrinterList.
            var auditHelper = new AuditHelper();
            return auditHelper.GetPrinterList("group", id);
        }

        // /Audit/GetApplicationList
        // /Audit/GetApplicationList?id=93 returns machine applications
        public ApplicationList GetApplicationList(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetApplicationList("agentguid", id);
        }

        // /Audit/GetApplicationListByGroup
        // /Audit/GetApplicationListByGroup?id=93 returns group applications
        public ApplicationList GetApplicationListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetApplicationList("group", id);
        }

        // /Audit/GetSecurityAppList
        // /Audit/GetSecurityAppList?id=93 returns machine security applications
        public SecurityAppList GetSecurityAppList(decimal id) //agentguid
        {
            // Security applications come from their own helper method, separate from
            // GetApplicationList.
            var auditHelper = new AuditHelper();
            return auditHelper.GetSecurityAppList("agentguid", id);
        }
        // /Audit/GetSecurityAppListByGroup
        // /Audit/GetSecurityAppListByGroup?id=93 returns group security applications
        public SecurityAppList GetSecurityAppListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetSecurityAppList("group", id);
        }

        // /Audit/GetUserAccountList
        // /Audit/GetUserAccountList?id=93 returns machine user accounts
        public UserAccountList GetUserAccountList(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetUserAccountList("agentguid", id);
        }
        // /Audit/GetUserAccountListByGroup
        // /Audit/GetUserAccountListByGroup/?id=93 returns group user accounts
        public UserAccountList GetUserAccountListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetUserAccountList("group", id);
        }

        // /Audit/GetPortList
        // /Audit/GetPortList?id=93 returns machine port scan
        public PortList GetPortList(decimal id) //agentguid
        {
            // Port scan results for one agent; the ByGroup twin returns the same PortList type
            // covering a group.
            var auditHelper = new AuditHelper();
            return auditHelper.GetPortList("agentguid", id);
        }

        // Audit/GetPortListByGroup
        // Audit/GetPortListByGroup?id=10000 returns all pridavex machines' port scan according to this group
        public PortList GetPortListByGroup(decimal id) //group
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetPortList("group", id);
        }

        // /Audit/GetDiskPartitionList
        // /Audit/GetDiskPartitionList?id=93 returns machine disk partitions
        public DiskPartitionList GetDiskPartitionList(decimal id) //agentguid
        {
            var auditHelper = new AuditHelper();
            return auditHelper.GetDiskPartitionList("agentguid", id);
        }
        // /Audit/GetDiskPartitionListByGroup
        // /Audit/GetDiskPartitionListByGroup/?id=93 returns group disk partitions
        public DiskPartitionList GetDiskPartitionListByGroup(decimal id) //group
        {
            // Group twin of the partition list; like every pair here, it only switches the scope
            // string.
            var auditHelper = new AuditHelper();
            return auditHelper.GetDiskPartitionList("group", id);
        }
    }
}
