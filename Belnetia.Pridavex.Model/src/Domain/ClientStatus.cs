/*
 * Flat status record for one endpoint agent, plus a ResultInfo wrapper that carries one such
 * record. Times are stored as long numbers rather than DateTime. Most switches and conditions are
 * ints rather than bools, so callers must apply their own encoding. IsApiEnabled is the only bool.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ClientStatus
    {
        /// <summary>
        /// This Guid is separate from the string AgentGuid below.
        /// </summary>
        public System.Guid Id { get; set;  }

        public string OsType { get; set; }

        public string AgentGuid { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Stored as a long, like ExpirationDate, LastScan, UpdateTime, LastThreatSeen and
        /// LastDeepScan. This type does not fix the unit.
        /// </summary>
        public long EventDate { get; set; }
        
        public int DaysRemaining { get; set; }

        public long ExpirationDate { get; set; }

        public int IsExpired { get; set; }

        /// <summary>
        /// This and the other Enabled fields are ints, so any value, not only 0 and 1, passes
        /// through unchecked.
        /// </summary>
        public int ProtectionEnabled { get; set; }

        public int IDShieldEnabled { get; set; }

        public int PhishingShieldEnabled { get; set; }

        public int WebThreatShieldEnabled { get; set; }

        public int RootkitShieldEnabled { get; set; }

        public int USBShieldEnabled { get; set; }

        public int FirewallEnabled { get; set; }

        public int OfflineShieldEnabled { get; set; }

        public int RemediationEnabled { get; set; }

        public long LastScan { get; set; }

        public int LastScanDuration { get; set; }

        public int LastScanCount { get; set; }

        public int ScanCount { get; set; }

        public int ThreatsRemoved { get; set; }

        public int ActiveThreats { get; set; }

        public int ScheduledScansEnabled { get; set; }

        public string ScheduledScanTime { get; set; }

        public int WasJustInfected { get; set; }

        public int Infected { get; set; }

        public int ThreatBlocked { get; set; }

        public int AttentionRequired { get; set; }

        public string Hostname { get; set; }

        public long UpdateTime { get; set; }

        public string Version { get; set; }

        public string InternalIP { get; set; }

        public int NumBlockedURLs { get; set; }

        public int Managed { get; set; }

        public string LatestThreat { get; set; }

        public long LastThreatSeen { get; set; }

        public long LastDeepScan { get; set; }

        /// <summary>
        /// InstanceMID and DeviceMID are the same pair of values that DuplicateMachineId carries.
        /// </summary>
        public string InstanceMID { get; set; }

        public string DeviceMID { get; set; }
        
        public int DataStatus { get; set; } 

        public string PolicyName { get; set; }

        public bool IsApiEnabled { get; set; }
    }


    /// <summary>
    /// Adds one status record to the shared ResultInfo fields. ClientStatus stays null until it is
    /// assigned.
    /// </summary>
    public class ClientStatusResult : ResultInfo
    {
        public ClientStatus ClientStatus { get; set;}
    }
}
