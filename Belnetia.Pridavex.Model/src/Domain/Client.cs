using System;
using System.Linq;

namespace Belnetia.Pridavex.Model.Domain
{
    /// <summary>
    /// StatusId holds one of the StatusId_ constants below; Status holds the text from
    /// SubStatus.GetStatusText.
    /// </summary>
    public class Client : Common.Models.IEntity
    {
        #region Status Ids aka Service Status Ids

        // constants that define the service status values that are stored as Client.StatusId.
        // they used to be defined in the admin UI
        public const int StatusId_InvalidSiteKey = -2;
        /// <summary>
        /// Values below zero are site key problems; the ids jump from 5 to 11.
        /// </summary>
        public const int StatusId_NoSiteKey = -1;
        public const int StatusId_Installing = 1;
        public const int StatusId_Installed = 2;
        public const int StatusId_InstallFailure = 3;
        public const int StatusId_UninstallFailure = 4;
        public const int StatusId_Uninstalling = 5;
        public const int StatusId_Uninstalled = 11;
        public const int StatusId_RegistryFailure = 12;

        /// <summary>
        /// The host's agent online codes, as stored in OnlineStatus.
        /// </summary>
        public enum Online
        {
            NotInstalled = -1,
            Offline = 0,
            LoggedIn = 1,
            Idle = 2,
            NoActivity = 198,
            NoActivity2 = 199
        }

        /// <summary>
        /// This class provides definitions for substatus text values that are stored in Client.Status as status texts.
        /// Semantics are stored in StatusId to allow UI to compare the same way as with the
        /// old UiStatusMap approach.
        /// </summary>
        /// <remarks>
        /// All service status dialog texts are SubStatus instances. For unknown or empty substatus, a
        /// <see cref="SubStatus"/> instance is constructed with <see cref="Empty"/> singleton
        /// </remarks>
        public class SubStatus
        {
            /// <summary>
            /// Stored text has the form "statusId|subStatus|count", for example
            /// "2|installedCheck|3".
            /// </summary>
            private const char FieldSeparator = '|';

            /// <summary>
            /// Text for ServiceStatus.InstalledCheck.Status which will be stored in SubStatus of Client.Status. Integer prefix (StatusId) is 2.
            /// </summary>
            public const string InstalledCheckStatus = "installedCheck";
            /// <summary>
            /// Text for ServiceStatus.UnknownState.Trying to re-install the service. Integer prefix (StatusId) is 1.
            /// </summary>
            public const string ReInstallingStatus = "reinstalling";
            /// <summary>
            /// Text for ServiceStatus.UnknownState.Trying to re-install the service failed. Integer prefix (StatusId) is 3.
            /// </summary>
            public const string ReInstallingFailed = "reinstallingFailed";
            /// <summary>
            /// Text for ServiceStatus.UnknownState. Trying to re-uninstall the service. Integer prefix (StatusId) is 5.
            /// </summary>
            public const string ReUninstallingStatus = "reuninstalling";
            /// <summary>
            /// Text for ServiceStatus.UnknownState. Trying to re-uninstall the service failed. Integer prefix (StatusId) is 4.
            /// </summary>
            public const string ReUninstallingFailed = "reuninstallingFailed";
            /// <summary>
            /// Text prefix for ServiceStatus.ApiDataError status.
            /// Identified and removed during status text filtering. StatusId is kept the same as backup if by chance one of the 'self-heal' processes works.
            /// </summary>
            public const string ApiDataErrorPrefix = "apiDataError";
            /// <summary>
            /// Text for ServiceStatus.ApiDataError. We are checking the sitekey. Integer prefix (StatusId) is 21
            /// </summary>
            public const string SiteKeyValidatingStatus = "apiDataErrorSiteKeyValidating";
            /// <summary>
            /// Text for ServiceStatus.ApiDataError. Checking the sitekey failed. Integer prefix (StatusId) is 20
            /// </summary>
            public const string SiteKeyValidatingFailed = "apiDataErrorSiteKeyValidatingFailed";
            /// <summary>
            /// Text for ServiceStatus.ApiDataCorrupted. SiteKey is valid. Integer prefix (StatusId) is 22
            /// </summary>
            public const string SiteKeyValidStatus = "apiDataErrorSiteKeyValid";
            /// <summary>
            /// Text for ServiceStatus.ApiDataCorrupted. SiteKey is invalid. Integer prefix (StatusId) is 20
            /// </summary>
            public const string SiteKeyInvalidStatus = "apiDataErrorSiteKeyInvalid";

            /// <summary>
            /// The StatusId values that the site key and uninstall results test or set.
            /// </summary>
            public enum SubStatusIds
            {
                EndpointOk = StatusId_Installed,
                EndpointRemovalFailedId = StatusId_UninstallFailure
            }

            /// <summary>
            /// parses a status text
            /// </summary>
            /// <param name="statusText"></param>
            /// <returns></returns>
            public static SubStatus GetInstanceFromStatusText(string statusText)
            {
                // Null and empty both give the shared Empty instance, so callers never get null.
                if (string.IsNullOrEmpty(statusText))
                {
                    return Empty;
                }

                return new SubStatus(statusText);
            }

            /// <summary>
            /// Used only for Empty, where StatusId is 0 and the text and Count are null.
            /// </summary>
            SubStatus()
            {
            }

            /// <summary>
            /// creates a service status dialog text instance
            /// </summary>
            /// <param name="statusId"></param>
            /// <param name="subStatusText"></param>
            /// <param name="count"></param>
            public SubStatus(int statusId, string subStatusText, int? count = default)
            {
                statusId_ = statusId;
                subStatusText_ = subStatusText;
                count_ = count;
            }

            private SubStatus(string statusText)
            {
                if (string.IsNullOrEmpty(statusText))
                {
                    // return empty instance if null or empty string is provided
                    return;
                }

                var tokens = statusText.Split(FieldSeparator);
                // "installedCheck" with no number gives StatusId 0 and text "installedCheck"; a
                // separator inside that text cuts it off at the first '|'.
                if (!int.TryParse(tokens[0], out statusId_))
                {
                    // first token is not StatusId - store it as-is as SubStatus and keep StatusId default (0)
                    subStatusText_ = tokens[0];
                }
                else if (tokens.Length > 1)
                {
                    // first token successfully parsed as an integer - store the number as StatusId and store text of the second token as SubStatus
                    subStatusText_ = tokens[1];
                    // A third field that is not a number leaves Count null.
                    if (tokens.Length > 2)
                    {
                        // third token exists - try to parse it as an integer Count
                        if (int.TryParse(tokens[2], out int count))
                        {
                            count_ = count;
                        }
                    }
                }
            }

            /// <summary>
            /// Service Status as integer code
            /// </summary>
            public int StatusId { get { return statusId_; } }
            /// <summary>
            /// Service Status as text
            /// </summary>
            public string SubStatusText { get { return subStatusText_; } }

            /// <summary>
            /// Optional number that helps to diagnose substatuses that occur multiple times in the kernel queues
            /// </summary>
            public int? Count { get { return count_; } }

            /// <summary>
            /// Gets status text that will be stored in the database
            /// </summary>
            /// <returns></returns>
            public string GetStatusText()
            {
                // Always writes three fields, for example 2, "installedCheck" and no count give
                // "2|installedCheck|", which reads back the same.
                return $"{statusId_}{FieldSeparator}{subStatusText_ ?? string.Empty}{FieldSeparator}{(count_.HasValue ? count_.Value.ToString() : string.Empty)}";
            }

            /// <summary>
            /// tests whether a pair of StatusId and SubStatus text matches
            /// </summary>
            /// <param name="statusId"></param>
            /// <param name="subStatus"></param>
            /// <returns></returns>
            public bool Matches(int statusId, string subStatus)
            {
                // Ordinal comparison with case; a null text matches only a null argument.
                return statusId == statusId_ && subStatus == subStatusText_;
            }

            /// <summary>
            /// Tests whether stored statuses match either of specified substatus
            /// </summary>
            /// <param name="statusId">present state id</param>
            /// <param name="subStatuses">list of substatuses</param>
            /// <returns></returns>
            public bool Matches(int statusId, params string[] subStatuses)
            {
                if (subStatuses == null)
                {
                    throw new ArgumentNullException(nameof(subStatuses));
                }
                // Contains also matches a null entry against a null text.
                return statusId == statusId_ && subStatuses.Contains(subStatusText_);
            }

            /// <summary>
            /// Empty singleton instance. Used instead of a static initializer to avoid problems when the static value gets initialized before the derived classes are loaded by web page
            /// </summary>
            public static readonly SubStatus Empty = new SubStatus();

            private int statusId_ = default;
            private string subStatusText_ = default;
            private int? count_ = default;
        }

        #endregion

        /// <summary>
        /// Id is a decimal, while InstalledEndPoint.Id and AgentDataStatus.Id are strings.
        /// </summary>
        public decimal Id { get; set; }

        public decimal PartitionId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Holds the StatusId_ code; Status holds the full stored text.
        /// </summary>
        public int StatusId { get; set; }
        public int ThreatCount { get; set; }
        public DateTime? InstallDate { get; set; }
        public DateTime? LastScanDate { get; set; }
        public DateTime? LastStatusDate { get; set; }
        /// <summary>
        /// Not nullable, unlike the other dates here.
        /// </summary>
        public DateTime StatusUpdateDate { get; set; }

        public virtual PortalInfo PortalInfo { get; set; }
        /// <summary>
        /// Foreign key of PortalInfo.
        /// </summary>
        public Guid PortalInfoId { get; set; }

        public string DisplayName { get; set; }
        public string OsType { get; set; }
        public string OsInfo { get; set; }
        public string CurrentUser { get; set; }
        public string OnlineStatus { get; set; } 
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string AgentStatus { get; set; }
    }
}
