/*
 * Plain data classes that Newtonsoft.Json fills from and writes to API payloads: error responses,
 * access tokens, stored portal and single sign-on credentials, and endpoint and threat-history
 * records with their paged list wrappers. Where a JSON key differs from the property name, a
 * JsonProperty attribute maps it, and the other properties rely on the serializer's default name
 * matching. Only two places hold behavior. The token works out its own local expiry time when
 * ExpiresIn is assigned. The extended endpoint info pulls one field out of the pipe-delimited
 * latest-threat text. Endpoint records nest several info objects, while the paged results wrap
 * lists with counts and continuation or page data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Model.API
{
    #region API Infrastructure

    /// <summary>
    /// Error results from the API
    /// </summary>
    public class ApiErrorResults
    {
        /// <summary>
        /// StatusCode, RequestId and Error carry no attribute, so they are filled only when the
        /// payload has keys that match their names; only the description needs an explicit mapping.
        /// </summary>
        public int StatusCode { get; set; }
        public string RequestId { get; set; }
        public string Error { get; set; }
        [JsonProperty(PropertyName = "error_description")]
        public string ErrorDescription { get; set; }
    }

    #endregion

    #region Authentication

    /// <summary>
    /// Token response whose ExpireTime is computed only in the ExpiresIn setter, so it reflects the
    /// moment the JSON was deserialized or the property assigned, not when the token was issued.
    /// </summary>
    public class AuthToken
    {
        /// <summary>
        /// Backing field for ExpiresIn, holding the raw lifetime in seconds as received.
        /// </summary>
        private int _expires;

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "expires_in")]
        public int ExpiresIn
        {
            get { return _expires; }
            set
            {
                _expires = value;
                // Example: expires_in 3600 read at 12:00:00 gives an ExpireTime of 12:59:30 local
                // time; a value under 30 gives a time that has already passed.
                ExpireTime = DateTime.Now.AddSeconds(value - 30); // Set 30 seconds early to account for latency
            }
        }

        /// <summary>
        /// Not serialized, so a token that is written out and read back gets a fresh ExpireTime
        /// from ExpiresIn, counted from the time of reading.
        /// </summary>
        [JsonIgnore]
        public DateTime ExpireTime { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }

        public string Scope { get; set; }
    }

    #endregion

    #region Portalserver

    /// <summary>
    /// Base class for holding API credentials
    /// </summary>
    public abstract class CredSettingsBase
    {
        /// <summary>
        /// Status strings shared by the derived settings classes; CredStatus is a plain string, and
        /// its setter accepts any value, these included.
        /// </summary>
        public const string CredStatusDisabled = "disabled";
        public const string CredStatusWorking = "working";
        public const string CredStatusFailed = "failed";

        public string CredStatus { get; set; }
    }

    /// <summary>
    /// Stored API credentials: a client id and secret together with a user name and password, a
    /// saved refresh token and a partition. ApiEnabled is an int flag here, while
    /// PortalSsoLinkInfo.ApiEnabled is a bool.
    /// </summary>
    public class PortalApiSettings : CredSettingsBase
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Password { get; set; }
        public string UserName { get; set; }
        public int ApiEnabled { get; set; }
        /// <summary>
        /// Decimal, matching the PartitionId type on WrTempData.
        /// </summary>
        public decimal PartitionId { get; set; }
        public string RefreshToken { get; set; }
        public string GsmKey { get; set; }
    }

    /// <summary>
    /// PridavexAdminId links these single sign-on credentials to one admin; SsoEnabled is an int
    /// flag.
    /// </summary>
    public class PortalSsoSettings : CredSettingsBase
    {
        public int PridavexAdminId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int SsoEnabled { get; set; }
        public DateTime? LastLogin { get; set; }
    }


    /// <summary>
    /// SSODTO - Data Transfer Object used for Api Module
    /// </summary>
    public class PortalSsoSettingsDTO
    {
        /// <summary>
        /// Carries a subset of the PortalSsoSettings fields: it leaves out PridavexAdminId,
        /// LastLogin and the inherited CredStatus.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public int SsoEnabled { get; set; }
    }

    /// <summary>
    /// Sso Information for Link creation in the API module menu
    /// </summary>
    public class PortalSsoLinkInfo : ResultInfo
    {
        /// <summary>
        /// A bool here, while PortalApiSettings stores a flag of the same name as an int.
        /// </summary>
        public bool ApiEnabled { get; set; }
        public bool IsSsoConfigured { get; set; }
        public string GSMKeyCode { get; set; }
        /// <summary>
        /// Lower-case name, so the default serializer writes the key as userName, unlike the
        /// PascalCase keys of its sibling properties.
        /// </summary>
        public string userName { get; set; }
        public string WebConsoleUrl { get; set; }
    }


    #endregion

    #region Unity-API

    /// <summary>
    /// Paged endpoint query result: the list arrives under the JSON key QueryResults along with the
    /// continuation fields, and Count is a separate value that isn't derived from the list length.
    /// </summary>
    public class EndpointResultList
    {
        public int Count { get; set; }
        [JsonProperty(PropertyName = "QueryResults")]
        public IList<Endpoint> EndpointResults { get; set; }
        public string ContinuationToken { get; set; }
        public string ContinuationURI { get; set; }
    }

    public class EndpointMID
    {
        public string InstanceMID { get; set; }
        public string DeviceMID { get; set; }
    }

    /// <summary>
    /// Full endpoint record: grouped details sit in the nested Info objects, and the flat fields
    /// hold identity and presence data; a nested object stays null when its key is absent from the
    /// payload.
    /// </summary>
    public class Endpoint
    {
        public InfoBasic BasicInfo { get; set; }
        public InfoExtended ExtendedInfo { get; set; }
        public InfoEnabledFeatures EnabledFeatures { get; set; }
        public InfoScheduling Scheduling { get; set; }
        public InfoStats TimesAndStats { get; set; }
        public InfoOSAndVersions OSAndVersions { get; set; }
        public InfoSystemAnalyzer SystemAnalyzer { get; set; }
        public string MasterKC { get; set; }
        public string KC { get; set; }
        public string MachineID { get; set; }
        /// <summary>
        /// Timestamps are nullable, so a missing or null JSON value leaves them null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? LastChanged { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public string ClientVersion { get; set; }
        public string OS { get; set; }
        public DateTime? FirstSeen { get; set; }
        public DateTime? LastSeen { get; set; }
        public int TimesSeen { get; set; }
        public bool Hidden { get; set; }
        public bool Deactivated { get; set; }
        public DateTime? ActivationStatusTime { get; set; }
    }

    public class InfoBasic
    {
        public DateTime? StatusRefreshTime { get; set; }
        public bool Managed { get; set; }
        public string SKU { get; set; }
        public int PartnerNumber { get; set; }
        public string Version { get; set; }
        public int ActiveThreats { get; set; }
        public string DeviceType { get; set; }
        public bool AttentionRequired { get; set; }
        public bool Infected { get; set; }
    }


    public class InfoExtended
    {
        public bool Uninstalled { get; set; }
        public string Language { get; set; }
        public bool IsExpired { get; set; }
        public int DaysRemaining { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool RemediationEnabled { get; set; }
        public bool ThreatBlocked { get; set; }
        public bool WasJustInfected { get; set; }
        public bool HasBeenInfected { get; set; }
        public string LatestThreat { get; set; }
        public bool CurrentlyCleaning { get; set; }
        public bool CleanShutdown { get; set; }
        public bool ManualAgentShutdown { get; set; }
        public DateTime? AgentStartupTime { get; set; }
        public int SystemState { get; set; }
        public DateTime? SystemStateUpdated { get; set; }

        /// <summary>
        /// Read-only derived value; it has no setter, so JSON input can't set it, though the
        /// serializer still writes it out.
        /// </summary>
        public string LatestThreatInfo
        {
            get
            {
                if (string.IsNullOrEmpty(LatestThreat)) 
                    return "";
                // Returns the second pipe-separated field of LatestThreat: "a|b|c" gives "b",
                // while "a" with no pipe, or a null or empty value, gives "".
                string[] result = LatestThreat.Split('|');
                return result.Length < 2 ? "" : result[1];
            }
        }
    }

    /// <summary>
    /// Each scan kind (quick, full, custom, deep) has its own last-time and duration pair,
    /// alongside the overall LastScan fields and running totals.
    /// </summary>
    public class InfoStats
    {
        public DateTime? LastGarbageRemovalTime { get; set; }
        public int LastGarbageRemovalSize { get; set; }
        public int TotalGarbageRemovalSize { get; set; }
        public DateTime? LastScan { get; set; }
        public int LastScanDuration { get; set; }
        public int LastScanCount { get; set; }
        public int ScanCount { get; set; }
        public int ThreatsRemoved { get; set; }
        public DateTime? LastQuickScan { get; set; }
        public int LastQuickScanDuration { get; set; }
        public DateTime? LastFullScan { get; set; }
        public int LastFullScanDuration { get; set; }
        public DateTime? LastCustomScan { get; set; }
        public int LastCustomScanDuration { get; set; }
        public DateTime? LastDeepScan { get; set; }
        public int LastDeepScanDuration { get; set; }
    }

    public class InfoScheduling
    {
        public bool ScheduledScansEnabled { get; set; }
        public int ScheduledScanFrequency { get; set; }
        /// <summary>
        /// Kept as a string rather than a time type, so its format is whatever the payload sends.
        /// </summary>
        public string ScheduledScanTime { get; set; }
        public bool ScanWhenIdle { get; set; }
        public bool ScanOnBootup { get; set; }
        public int ActiveScans { get; set; }
    }

    public class InfoEnabledFeatures
    {
        public bool ProtectionEnabled { get; set; }
        public bool RootkitShieldEnabled { get; set; }
        public bool WebThreatShieldEnabled { get; set; }
        public bool USBShieldEnabled { get; set; }
        public bool OfflineShieldEnabled { get; set; }
        public bool FirewallEnabled { get; set; }
        public bool InfraredEnabled { get; set; }
        public bool IDShieldEnabled { get; set; }
        public bool PhishingShieldEnabled { get; set; }
        public bool IsSilent { get; set; }
    }

    /// <summary>
    /// Only the overall score is numeric; the three component scores are strings.
    /// </summary>
    public class InfoSystemAnalyzer
    {
        public int SystemAnalyzerScore { get; set; }
        public string HardwareScore { get; set; }
        public string SoftwareScore { get; set; }
        public string ThreatsScore { get; set; }
    }

    public class InfoOSAndVersions
    {
        public int OSBuild { get; set; }
        public int OSPlatform { get; set; }
        public int OSLanguage { get; set; }
        public string CurrentUser { get; set; }
        public int NumUsers { get; set; }
        public int MaxUsers { get; set; }
        public string InternalIP { get; set; }
        public string MACAddress { get; set; }
        public string ADSTRING { get; set; }
        public string Workgroup { get; set; }
        public string DNSServer { get; set; }
        public string BinType { get; set; }
        public string Email { get; set; }
        public string OtherAVProduct { get; set; }
        public string OtherAVProductVersion { get; set; }
        public bool IsOtherAVEnabled { get; set; }
        public bool IsOtherAVUpdated { get; set; }
        public string PrimaryBrowser { get; set; }
        public string PrimaryBrowserVersion { get; set; }
        public bool IsFirewallEnabled { get; set; }
        public bool IsVirtualMachine { get; set; }
        public string IPV4 { get; set; }
        public string IPV6 { get; set; }
        public string FQDN { get; set; }
        public string NTDOMAIN { get; set; }
        public string LDAPOID { get; set; }
        public string LDAPDN { get; set; }
    }

    /// <summary>
    /// Page-numbered threat history: records arrive under the JSON key ThreatRecords, MoreAvailable
    /// tells whether another page follows, and the start and end dates are optional.
    /// </summary>
    public class ThreatHistoryResultList
    {
        public bool MoreAvailable { get; set; }
        public int PageNr { get; set; }
        public int PageSize { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        [JsonProperty(PropertyName = "ThreatRecords")]
        public IList<ThreatHistory> ThreatHistoryResults { get; set; }
    }

    public class ThreatHistory
    {
        public string EndpointId { get; set; }
        public string MachineId { get; set; }
        public string HostName { get; set; }
        public string FileName { get; set; }
        public string PathName { get; set; }
        public string MalwareGroup { get; set; }
        public DateTime? FirstSeen { get; set; }
        public DateTime? LastSeen { get; set; }
        public ThreatExtendedInfo ExtendedInfo { get; set; }
    }

    public class ThreatExtendedInfo
    {
        public int DwellTime { get; set; }
        public string FileMD5 { get; set; }
        public int FileSize { get; set; }
        public string UserName { get; set; }
        public string IPAddress { get; set; }
        public string Determination { get; set; }
        public string FileVendor { get; set; }
        public string FileProduct { get; set; }
        public string FileVersion { get; set; }
    }

    #region Endpoints Api

    /// <summary>
    /// Flatter summary from the endpoints listing: dates and several flags such as LastInfected,
    /// InfectedNow and Deactivate are strings, unlike the DateTime? and bool fields of Endpoint, so
    /// callers have to parse them.
    /// </summary>
    public class EndpointSummary
    {
        public int Seq { get; set; }
        public string EndpointId { get; set; }
        public string HostName { get; set; }
        public string GroupName { get; set; }
        public string FirstSeen { get; set; }
        public string LastSeen { get; set; }
        public string AgentVersion { get; set; }
        public string LicenseKey { get; set; }
        public bool Expired { get; set; }
        public string LastChangesUserId { get; set; }
        public string MachineId { get; set; }
        public string PolicyId { get; set; }
        public bool VM { get; set; }
        public string AgentLanguage { get; set; }
        public string FriendlyPCName { get; set; }
        public string GroupId { get; set; }
        public string PolicyName { get; set; }
        public string LastInfected { get; set; }
        public string InfectedNow { get; set; }
        public int NumUsers { get; set; }
        public int MaxUsers { get; set; }
        public string InternalIP { get; set; }
        public string MACAddress { get; set; }
        public string ADDomain { get; set; }
        public string ADOU { get; set; }
        public string Workgroup { get; set; }
        public string CurrentUser { get; set; }
        public bool Mac { get; set; }
        public string WindowsFullOS { get; set; }
        public string LastPublicIP { get; set; }
        public string Deactivate { get; set; }
        public string LastScanSeq { get; set; }
        public string ModifiedDate { get; set; }
    }

    public class EndpointSummaryList
    {
        public int TotalAvailable { get; set; }
        public int PageNr { get; set; }
        public int PageSize { get; set; }
        public IList<EndpointSummary> Endpoints { get; set; }
        public int TotalAvaliable { get; set; }
    }

    #endregion

    /// <summary>
    /// Holds the API base URL: the constructor sets Url to a fixed static default, and the setter
    /// lets callers point it somewhere else.
    /// </summary>
    public class UnityApi
    {
        static readonly string apiUrl = "https://unityapi.belnetiacloudav.com";

        public UnityApi()
        {
            Url = apiUrl;
        }
        public string Url { get; set; }
    }      

    public class UnityApiResponse
    {
    }

    #endregion
}
