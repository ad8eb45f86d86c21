/*
 * Holds one application session as SessionHelper.GetAppSession reads it: admin, partition, group
 * and scope, name filters, active view, paging and language. GetAppSession fills every property
 * except GroupId.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public class AppSession
    {
        public decimal AppSessionId { get; set; }
        public int AdminId { get; set; }
        public decimal PartitionId { get; set; }
        public decimal AdminGroupId { get; set; }
        public decimal ScopeId { get; set; }
        public string ScopeName { get; set; }
        public string MachineIdFilter { get; set; }
        public string GroupIdFilter { get; set; }
        public decimal ViewIdFilter { get; set; }
        public int StartRow { get; set; }
        public int RowsPerPage { get; set; }
        public decimal GroupId { get; set; }
        public int LangId { get; set; }
        public string AdminName { get; set; }
    }
}
