/*
 * Carries an administrator's session details: names and session ids, partition and scope, time
 * zone offset, master-admin flag, language, theme and rows per page.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public class AdminSessionInfo
    {
        public string AdminName { get; set; }
        public string SessionId { get; set; }
        public string WsSessionId { get; set; }
        public int AdminId { get; set; }
        public decimal PartitionId { get; set; }
        public int TimeZoneOffset { get; set; }
        public string SessionInfo { get; set; }
        public decimal ScopeId { get; set; }
        public string ScopeName { get; set; }
        public bool IsMasterAdmin { get; set; }
        public int LangId { get; set; }
        public int ThemeId { get; set; }
        public int RowPerPage { get; set; }
    }
}
