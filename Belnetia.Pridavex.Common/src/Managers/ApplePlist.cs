/*
 * Plain data holders for an endpoint's status report. ApplePlist joins the ProductStatus and
 * HostInfo sections with the agent's GUID and an event date. EndpointStatus carries the protection
 * flags, counters and times, and EndpointInfo carries the host's address, name and machine ids. No
 * member has logic, and each property stays 0, null or DateTime.MinValue until it is set.
 */
using System;

namespace Belnetia.Pridavex.Common.Managers
{
    /// <summary>
    /// An endpoint's status report: the PRODUCTSTATUS and HOSTINFO of its status file, each key set on the
    /// property of the same name (integers as int, Unix times as long, text as string).
    /// </summary>
    public class ApplePlist
    {
        public EndpointStatus ProductStatus { get; set; }
        public EndpointInfo HostInfo { get; set; }
        /// <summary>
        /// AgentGuid and EventDate sit outside the two status sections, and EventDate is a DateTime
        /// while the times inside EndpointStatus are longs.
        /// </summary>
        public string AgentGuid { get; set; }
        public DateTime EventDate { get; set; }
    }

    public class EndpointStatus
    {
        public int Infected { get; set; }
        public int ActiveThreats { get; set; }
        public int AttentionRequired { get; set; }
        public int DaysRemaining { get; set; }
        public long ExpirationDate { get; set; }
        public int IDShieldEnabled { get; set; }
        public int IsExpired { get; set; }
        public long LastScan { get; set; }
        public int LastScanCount { get; set; }
        public int LastScanDuration { get; set; }
        public int PhishingShieldEnabled { get; set; }
        public int ProtectionEnabled { get; set; }
        public int ScanCount { get; set; }
        public int ScheduleScansEnabled { get; set; }
        /// <summary>
        /// ScheduledScanTime is kept as text, unlike the long Unix times around it.
        /// </summary>
        public string ScheduledScanTime { get; set; }
        public int WasJustInfected { get; set; }
        public int WebThreatShieldEnabled { get; set; }
        public int ThreatsRemoved { get; set; }
        public int ThreatBlocked { get; set; }
        public string Version { get; set; }
        public long SystemStateUpdated { get; set; }
        public int RemediationEnabled { get; set; }
        public string LatestThreat { get; set; }
        public long LastFullScan { get; set; }
    }

    public class EndpointInfo
    {
        public int OSFirewallEnabled { get; set; }
        public string InternalIP { get; set; }
        public string Hostname { get; set; }
        /// <summary>
        /// InstanceMID and DeviceMID share their names with the belnetia.Clients columns whose
        /// repeated pairs MidHealthCheckHelper looks for.
        /// </summary>
        public string InstanceMID { get; set; }
        public string DeviceMID { get; set; }
    }
}
