/*
 * Agent record for display: mostly plain data, plus properties that derive UI values from its
 * status fields. Assigning a different Status text clears a cached sub-status, which the SubStatus
 * getter rebuilds from the current text on its next read. StatusInfo picks an HTML fragment by
 * StatusId. For the installing, installed and uninstalling states it appends a detail line only
 * when the sub-status refers to that same state. StatusIcon maps the numeric OnlineStatus text to
 * an icon file name, and a list result type wraps agents with paging counters.
 */
using System;
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;
using static Belnetia.Pridavex.Model.Domain.Client;

namespace Belnetia.Pridavex.Model.Domain
{
    /**
     * Represents a Belnetia Agent
     */
    public class WR_Agent
	{
        /// <summary>
        /// Status_ holds the raw status text and SubStatus_ the cached result of parsing it; null
        /// means it hasn't been parsed yet.
        /// </summary>
        private string Status_;
        private SubStatus SubStatus_;

        public string AgentGuid { get; set; }
        public string DisplayName { get; set; }
        
        public string OsType { get; set; }
        public string OsInfo { get; set; }
        public string CurrentUser { get; set; }
        public string OnlineStatus { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string ComputerName { get; set; }
        public string GroupId { get; set; }
        public string ProductKey { get; set; }
        public string AgentStatus { get; set; }
        public int StatusId { get; set; }
        public string Status {
            set
            {
                // Assigning the same text keeps the cached sub-status and skips a re-parse.
                if (value == Status_) return;
                Status_ = value;
                // A changed text makes the old parse stale, so clearing it forces SubStatus to
                // rebuild on its next read.
                SubStatus_ = null;
            }
            get => this.Status_;
        }
        /// <summary>
        /// Read-only and lazy: built from Status on the first read after a change, then reused
        /// until Status changes again.
        /// </summary>
        public SubStatus SubStatus
        {
            get
            {
                var val = this.SubStatus_;
                if(val != null) return val;
                // If the lookup returns null, nothing is cached, so the lookup runs again on every
                // read.
                this.SubStatus_ = val = Client.SubStatus.GetInstanceFromStatusText(this.Status_);
                return val;
            }
        }
        public long InstallDate { get; set; }
        public long LastScanDate { get; set; }
        public int ThreatCount { get; set; }
        public string Hostname { get; set; }
        public int Expired { get; set; }
        public long ExpireDate { get; set; }
        public long LastAgentRefresh { get; set; }
        public int AttentionRequired { get; set; }
        public int Infected { get; set; }
        public long LastSeen { get; set; }
        public int Managed { get; set; }
        public int ThreatsRemoved { get; set; }
        public long LastThreatSeen { get; set; }
        public string LatestThreat { get; set; }
        public int DataStatus { get; set; }
        public string PolicyId { get; set; }
        public string PolicyName { get; set; }
        public bool IsApiEnabled { get; set; }
        /// <summary>
        /// Three-way health code: 0 when installed but ThreatCount, AttentionRequired, Expired or
        /// Infected is above zero; 1 when installed with all four at zero; -1 for any other
        /// StatusId. Example: installed with Expired 1 and the rest 0 gives 0.
        /// </summary>
        public int BelnetiaStatus
        {
            get
            {
                if (StatusId == Client.StatusId_Installed && (ThreatCount > 0 || AttentionRequired > 0 || Expired > 0 || Infected > 0))
                    return 0;
                if (StatusId == Client.StatusId_Installed)
                    return 1;
                return -1;
            }
        }

        /// <summary>
        /// Always adds the "Win " prefix: an OsType of "10" gives "Win 10", and a null OsType gives
        /// "Win ".
        /// </summary>
        public String OsTypeLabel => "Win " + OsType;
        /// <summary>
        /// Progress text for retry counters: count 2 with total 3 gives "2/3", while a null or 0
        /// count gives "pending".
        /// </summary>
        private static string PendingOrCountOfN(int? count, int total) =>
            (count != null && count != 0) ? $"{count}/{total}" : "pending";

        /// <summary>
        /// HTML fragment for the status display, chosen by StatusId; a StatusId with no case
        /// returns an empty string. The text carries inline color styles and &amp;nbsp; padding, so
        /// it has to be rendered as raw HTML.
        /// </summary>
        public string StatusInfo
        {
            get
            {
                var constyle = "";
                var extrastuff = "";
                switch (this.StatusId)
                {
                    case Client.StatusId_InvalidSiteKey:
                        constyle = "<span style=\"color: red\">Invalid Belnetia site key Assigned</span>&nbsp;&nbsp;";
                        break;
                    case Client.StatusId_NoSiteKey:
                        constyle = "<span style=\"color: red\">No Belnetia site key Assigned</span>&nbsp;&nbsp;";
                        break;
                    case Client.StatusId_Installing:
                        // Adds a detail line only when the sub-status belongs to the installing
                        // state as well; a sub-status for any other state adds nothing.
                        if (SubStatus.StatusId == Client.StatusId_Installing)
                        {
                            switch (SubStatus.SubStatusText)
                            {
                                case SubStatus.InstalledCheckStatus:
                                    extrastuff = "<br><span style=\"color: orange\">...checking install</span>&nbsp;&nbsp;";
                                    break;
                                case SubStatus.ReInstallingStatus:
                                    // Reinstall attempts are shown against a total of 3: Count 1
                                    // gives "...reinstalling (1/3)".
                                    extrastuff = $"<br><span style=\"color: orange\">...reinstalling ({PendingOrCountOfN(SubStatus.Count, 3)})</span>&nbsp;&nbsp;";
                                    break;
                            }
                        }
                        constyle = "<span style=\"color: orange\">Installing...</span>&nbsp;&nbsp;" + extrastuff;
                        break;
                    case Client.StatusId_Installed:
                        // Turns the Installed label orange instead of green while site-key
                        // validation is running or has failed.
                        var extraorange = false;
                        if (SubStatus.StatusId == Client.StatusId_Installed)
                        {
                            switch (SubStatus.SubStatusText)
                            {
                                case SubStatus.SiteKeyValidatingStatus:
                                    extraorange = true;
                                    // Validation progress uses a total of 2: Count 1 gives
                                    // "(1/2)", and a null or 0 Count gives "(pending)".
                                    extrastuff = $"<br><span style=\"color: orange\">...validating site key ({PendingOrCountOfN(SubStatus.Count, 2)})</span>&nbsp;&nbsp;";
                                    break;
                                case SubStatus.SiteKeyValidatingFailed:
                                    extraorange = true;
                                    extrastuff = "<br><span style=\"color: red\">...site key validation failed</span>&nbsp;&nbsp;";
                                    break;
                            }
                        }
                        constyle = $"<span style=\"color: {(extraorange ? "orange" : "green")}\">Installed</span>&nbsp;&nbsp;" + extrastuff;
                        break;
                    case Client.StatusId_InstallFailure:
                        constyle = $"<span style=\"color: red\">Installation Failed</span>&nbsp;&nbsp;";
                        break;
                    case Client.StatusId_UninstallFailure:
                        constyle = $"<span style=\"color: red\">Uninstallation Failed</span>&nbsp;&nbsp;";
                        break;
                    case Client.StatusId_Uninstalling:
                        // Same pattern as installing: the detail line appears only when the
                        // sub-status matches the uninstalling state, and the check case reuses the
                        // "checking install" text.
                        if (SubStatus.StatusId == Client.StatusId_Uninstalling)
                        {
                            switch (SubStatus.SubStatusText)
                            {
                                case SubStatus.InstalledCheckStatus:
                                    extrastuff = "<br><span style=\"color: orange\">...checking install</span>&nbsp;&nbsp;";
                                    break;
                                case SubStatus.ReUninstallingStatus:
                                    extrastuff = $"<br><span style=\"color: orange\">...re-uninstalling ({PendingOrCountOfN(SubStatus.Count, 3)})</span>&nbsp;&nbsp;";
                                    break;
                            }
                        }
                        constyle = "<span style=\"color: orange\">Uninstalling...</span>&nbsp;&nbsp;" + extrastuff;
                        break;
                    case Client.StatusId_Uninstalled:
                        constyle = $"<span style=\"color: red\">Uninstalled</span>&nbsp;&nbsp;";
                        break;
                    case Client.StatusId_RegistryFailure:
                        constyle = "<span style=\"color: red\">Belnetia Registry Failure</span>&nbsp;&nbsp;";
                        break;
                }
                return constyle;
            }
        }

        /// <summary>
        /// Icon file name for the online state: null when OnlineStatus is null, and an empty string
        /// for a number with no matching case.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (OnlineStatus == null) return null;
                var iconFile = "";
                // int.Parse throws FormatException on non-numeric text, so OnlineStatus has to
                // hold an integer whenever it isn't null.
                switch (int.Parse(OnlineStatus))
                {
                    case (int)Client.Online.Offline:
                        iconFile = "stop_offline.png";
                        break;
                    case (int)Client.Online.LoggedIn:
                        // Only an exactly empty CurrentUser selects the plain icon; a null or any
                        // user name selects the logged-in variant.
                        iconFile = CurrentUser == "" ? "go.png" : "go_login.png";
                        break;
                    case (int)Client.Online.Idle:
                        iconFile = CurrentUser == "" ? "go.png" : "go_login_idle.png";
                        break;
                    case (int)Client.Online.NoActivity:
                        iconFile = "SymbolStop2.png";
                        break;
                    case (int)Client.Online.NoActivity2:
                        iconFile = "stop_offline.png";
                        break;
                    case (int)Client.Online.NotInstalled: 
                        iconFile = "stop_disabled.png";
                        break;
                }
                return iconFile;
            }
        }
    }

    /// <summary>
    /// List response for agent tables, extending ResultInfo: data and agents are two separate
    /// lists, and recordsTotal, recordsFiltered and draw carry the paging counters.
    /// </summary>
    public class WRAgentListResult : ResultInfo
    {

        public IList<WR_Agent> data { get; set; }
        public IList<WR_Agent> agents { get; set; }
        public int recordsTotal { get; set; }
        public int recordsFiltered { get; set; }
        public int draw { get; set; }
    }
}
