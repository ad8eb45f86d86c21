/*
 * Holds the API's agent data models: a saved view's filter settings, a lookup from machine column
 * number to SQL select fragment and translated label, and plain records for agent lists, Windows
 * event logs and event log types. MachineColumnList fills two dictionaries in its constructor and
 * exposes them through read-only properties, so a caller picks column numbers and reads the SQL
 * text and the heading from the same instance. WR_Agent is the one class whose getters compute
 * values: it turns its raw OsType, Status, OnlineStatus and CurrentUser fields into display text
 * and icon file names.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Pridavex.Commons.Utility.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Api.Models
{
    /// <summary>
    /// Plain holder for a view's settings with no logic. Many filters come as a Use... integer next
    /// to the value it governs, such as UseIpFil with IpFil or UseOsVer with OsVer, and nothing in
    /// this class links the pair.
    /// </summary>
    public class PridavexView 
    {
        public int ViewId { get; set; }
        public int AdminId { get; set; }
        public string ViewName { get; set; }
        public int UseMachFil { get; set; }
        public string OverMachFil { get; set; }
        public int UseGroupFil { get; set; }
        public string GroupIdFil { get; set; }
        public int ShowCheckin { get; set; }
        public int OnLineMin { get; set; }
        public int UseGateway { get; set; }
        public string OnlyGateway { get; set; }
        public int UseIpFil { get; set; }
        public string IpFil { get; set; }
        public int UseOs { get; set; }
        public int UseOsVer { get; set; }
        public string OsVer { get; set; }
        public int UseScriptPending { get; set; }
        public int ScriptId { get; set; }
        public int UseScriptResult { get; set; }
        public int UseScriptSince { get; set; }
        public int ScriptMin { get; set; }
        public int UseColFil { get; set; }
        public int ColIdFil { get; set; }
        public int ReadWrite { get; set; }
        public int ShareAll { get; set; }
        public int ShowReboot { get; set; }
        public int RebootMin { get; set; }
        public int UseAppName { get; set; }
        public string AppFilter { get; set; }
        public int UseAppVer { get; set; }
        public string VerFilter { get; set; }
        public int AdvFilter { get; set; }
        public int AdvFilterId { get; set; }
        public int UsePatchFil { get; set; }
        public int MissingPatches { get; set; }
        public int UseViewColFil { get; set; }
        public int UsePatchPolicy { get; set; }
        public int UsePatchScanPending { get; set; }
        public int UsePatchScanResult { get; set; }
        public int UsePatchScanSince { get; set; }
        public int PatchScanMin { get; set; }
        public int UsePatchRebootPending { get; set; }
        public int UsePatchAutoUpdateConfig { get; set; }
        public int PatchAutoUpdateConfig { get; set; }
        public int UsePatchRebootConfig { get; set; }
        public int PatchRebootConfig { get; set; }
        public int UsePatchTestStatus { get; set; }
        public int PatchTestStatus { get; set; }
        public int UsePatchFileSrcConfig { get; set; }
        public string PatchFileSrcConfig { get; set; }
        public int UsePatchUnscanned { get; set; }
        public int UsePatchMissingKB { get; set; }
        public string PatchMissingKb { get; set; }
        public int ShowSuspended { get; set; }
        public int UseAgentCredentialStatus { get; set; }
        public int AgentCredentialStatus { get; set; }
        public int UseMonsetFilter { get; set; }
        public int MonsetID { get; set; }
        public int UseSnmPsetFilter { get; set; }
        public int SNMPsetID { get; set; }
        public bool ExpressViewFlag { get; set; }
        public int UsePatchFileShare { get; set; }
        public int UsePatchFileShareSet { get; set; }
        /// <summary>
        /// Declared as decimal, while WR_Agent carries its AgentGuid as a string, so any code
        /// moving a value between the two must convert it.
        /// </summary>
        public decimal PatchFileShareAgentGuid { get; set; }
        public int UsePatchOnlineScanFail { get; set; }
        public int UseDefaultPatchScanSource { get; set; }
        public int UsePatchInstalledKb { get; set; }
        public string PatchInstalledKb { get; set; }
        public int UseWuaDisabled { get; set; }
        public int UsePatchWuauservFailures { get; set; }
        public int UsePatchInstallFailures { get; set; }
        public bool AndMachineLabelsFlag { get; set; }
    }

    /// <summary>
    /// Maps a machine column number to the SQL select expression that produces it and to its
    /// heading in the caller's language. Both dictionaries use the same keys, 1 to 18 and 20 to 44,
    /// with 19 absent.
    /// </summary>
    public class MachineColumnList
    {
        private readonly Dictionary<int, string> _d = new Dictionary<int, string>();

        /// <summary>
        /// Column number to translated heading, filled from the same keys as _d.
        /// </summary>
        private readonly Dictionary<int, string> _label = new Dictionary<int, string>();

        /// <summary>
        /// Both maps are built once per instance, and langId goes to Xlate.Translate for every
        /// label, so an instance serves one language. Looking up key 19, or any key outside the
        /// list, through the dictionary indexer throws KeyNotFoundException, so TryGetValue or
        /// ContainsKey is needed for unchecked numbers.
        /// </summary>
        public MachineColumnList(int langId)
        {
            // PRIDAVEX COLUMN LIST
            _d.Add(1, @"aLbl.displayName");
            // A NULL or 0 online flag uses the stored offline time, otherwise the current time.
            // Both are shifted by @tzMinOffset minutes, so with an offset of 60 an offline time of
            // 10:00 shows as 11:00.
            _d.Add(2, @"CASE WHEN ISNULL(s.online,0)=0 THEN DATEADD(mi, @tzMinOffset, s.offlineTime) ELSE DATEADD(mi, @tzMinOffset, CURRENT_TIMESTAMP) END as lastCheckIn");
            _d.Add(3, @"i.computerName");
            _d.Add(4, @"i.osType");
            _d.Add(5, @"i.osInfo");
            _d.Add(6, @"i.ipAddress");
            _d.Add(7, @"i.subnetMask");
            _d.Add(8, @"i.defaultGateway");
            _d.Add(9, @"i.connectionGatewayIp");
            _d.Add(10, @"i.macAddr");
            _d.Add(11, @"i.dnsServer1");
            _d.Add(12, @"i.dnsServer2");
            // A dhcpEnabled of 2 yields the disabled text and 1 yields the server. Any other
            // value, NULL included, falls to the ELSE text, because comparing NULL never matches.
            _d.Add(13, @"CASE WHEN i.dhcpEnabled=2 THEN 'DHCP disabled' WHEN i.dhcpEnabled=1 THEN i.dhcpServer ELSE 'DHCP data not available' END");
            _d.Add(14, @"CASE WHEN i.winsEnabled=2 THEN 'WINS disabled' WHEN i.winsEnabled=1 THEN i.primaryWinsServer ELSE 'WINS data not available' END");
            _d.Add(15, @"CASE WHEN i.winsEnabled=2 THEN 'WINS disabled' WHEN i.winsEnabled=1 THEN i.secondaryWinsServer ELSE 'WINS data not available' END");
            // Falls back to c.cpuDesc when procVersion is NULL or empty, or when either processor
            // field mentions intel, pentium or celeron. Otherwise it returns procVersion.
            _d.Add(16, @"CASE WHEN (b.procVersion IS null OR DATALENGTH(b.procVersion)=0 OR b.procManuf LIKE '%intel%' OR b.procVersion LIKE '%intel%' OR b.procManuf LIKE '%pentium%' OR b.procVersion LIKE '%pentium%' OR b.procManuf LIKE '%celeron%' OR b.procVersion LIKE '%celeron%') THEN c.cpuDesc ELSE ISNULL(b.procVersion,'') END");
            // An empty or NULL procCrntSpeed gives cpuSpeedMHz, or 0 if that is NULL. If
            // cpuSpeedMHz is 0, the last four bytes of procCrntSpeed are cut off and the rest is
            // converted to int. For example, a varchar of '2400 MHz' has DATALENGTH 8, so
            // SUBSTRING takes 4 characters and yields 2400. The remaining text must be numeric for
            // CONVERT to succeed.
            _d.Add(17, @"CASE WHEN DATALENGTH(ISNULL(b.procCrntSpeed,''))=0 THEN ISNULL(c.cpuSpeedMHz,0) WHEN c.cpuSpeedMHz=0 THEN CONVERT(int,SUBSTRING(b.procCrntSpeed,1,DATALENGTH(b.procCrntSpeed)-4)) ELSE ISNULL(c.cpuSpeedMHz,0) END");
            _d.Add(18, @"c.ramMBytes");
            _d.Add(20, @"u.contactName");
            _d.Add(21, @"u.contactEmail");
            _d.Add(22, @"u.contactPhone");
            _d.Add(23, @"u.contactNotes");
            _d.Add(24, @"DATEADD(mi, @tzMinOffset, u.firstCheckin) AS firstCheckin");
            _d.Add(25, @"u.agentVersion");
            _d.Add(26, @"l.loginName");
            // Columns 27 to 29 each test one bit of disableTicket: 2, 1 and 4 in turn. A set bit
            // gives 0 and a clear bit gives 1. A NULL is treated as 2, so it gives 0 here and 1 in
            // columns 28 and 29.
            _d.Add(27, @"CASE WHEN (ISNULL(l.disableTicket,2)&2)>0 THEN 0 ELSE 1 END");
            _d.Add(28, @"CASE WHEN (ISNULL(l.disableTicket,2)&1)>0 THEN 0 ELSE 1 END");
            _d.Add(29, @"CASE WHEN (ISNULL(l.disableTicket,2)&4)>0 THEN 0 ELSE 1 END");
            // Joins the server name and its port with a colon, after converting the port to text.
            _d.Add(30, @"u.primaryKServer+':'+CONVERT(varchar(10),u.KServerPort)");
            _d.Add(31, @"u.secondaryKServer+':'+CONVERT(varchar(10),u.secondaryKServerPort)");
            _d.Add(32, @"CONVERT(varchar(10),u.kserverFastRevisit)+' sec'");
            _d.Add(33, @"DATEADD(mi, @tzMinOffset, lr.rebootTime) AS rebootTime");
            _d.Add(34, @"i.lastLoginName");
            _d.Add(35, @"mg.groupName");
            // Blank when the machine is offline (online = 0) or the login is SYSTEM. A NULL online
            // value is not equal to 0, so it moves on to the later branches.
            _d.Add(36, @"CASE WHEN s.online=0 THEN '' WHEN i.loginName='SYSTEM' THEN '' ELSE i.loginName END ");
            // The stored minute offset has its sign flipped when shown. A value of 300 gives 'UTC
            // -5' and -330 gives 'UTC +5.5', while 0 gives 'UTC'. NULL yields the HTML
            // non-breaking space entity rather than an empty string.
            _d.Add(37, @"CASE WHEN u.tzOffsetMin IS NULL THEN '&nbsp;' WHEN u.tzOffsetMin>0 THEN 'UTC -'+CONVERT(varchar(10),CONVERT(float,u.tzOffsetMin)/60) WHEN u.tzOffsetMin<0 THEN 'UTC +'+CONVERT(varchar(10),CONVERT(float,-u.tzOffsetMin)/60) ELSE 'UTC' END ");
            // Type 2 appends ' (w)', 3 appends ' (d)' and 4 appends ' (dc)'. Any other value, NULL
            // included through ISNULL, shows '?'.
            _d.Add(38, @"CASE WHEN ISNULL(u.workgroupDomainType,0)=2 THEN u.workgroupDomainName+' (w)' WHEN ISNULL(u.workgroupDomainType,0)=3 THEN u.workgroupDomainName+' (d)' WHEN ISNULL(u.workgroupDomainType,0)=4 THEN u.workgroupDomainName+' (dc)' ELSE '?' END ");
            _d.Add(39, @"aLbl.agentGuidStr");
            _d.Add(40, @"u.dnsComputerName");
            _d.Add(41, @"c.cpuCount");
            _d.Add(42, @"ac.gatewayCountry");
            _d.Add(43, @"i.ipv6Address");
            _d.Add(44, @"u.agentTempDir");

            // PRIDAVEX COLUMN LABELS
            _label.Add(1, Xlate.Translate("Machine ID", langId));
            _label.Add(2, Xlate.Translate("Last Checkin Time", langId));
            _label.Add(3, Xlate.Translate("Computer Name", langId));
            _label.Add(4, Xlate.Translate("Operating System", langId));
            _label.Add(5, Xlate.Translate("OS Version", langId));
            _label.Add(6, Xlate.Translate("IP Address", langId));
            _label.Add(7, Xlate.Translate("Subnet Mask", langId));
            _label.Add(8, Xlate.Translate("Default Gateway", langId));
            _label.Add(9, Xlate.Translate("Connection Gateway", langId));
            _label.Add(10, Xlate.Translate("MAC Address", langId));
            _label.Add(11, Xlate.Translate("DNS Server 1", langId));
            _label.Add(12, Xlate.Translate("DNS Server 2", langId));
            _label.Add(13, Xlate.Translate("DHCP Server", langId));
            _label.Add(14, Xlate.Translate("Primary WINS", langId));
            _label.Add(15, Xlate.Translate("Secondary WINS", langId));
            _label.Add(16, Xlate.Translate("CPU Type", langId));
            _label.Add(17, Xlate.Translate("CPU Speed", langId));
            _label.Add(18, Xlate.Translate("RAM (MB)", langId));
            _label.Add(20, Xlate.Translate("Contact Name", langId));
            _label.Add(21, Xlate.Translate("Contact Email", langId));
            _label.Add(22, Xlate.Translate("Contact Phone", langId));
            _label.Add(23, Xlate.Translate("Contact Notes", langId));
            _label.Add(24, Xlate.Translate("First Checkin Time", langId));
            _label.Add(25, Xlate.Translate("Agent Version", langId));
            _label.Add(26, Xlate.Translate("Portal Access Logon", langId));
            _label.Add(27, Xlate.Translate("Portal Access Remote Cntl", langId));
            _label.Add(28, Xlate.Translate("Portal Access Ticketing", langId));
            _label.Add(29, Xlate.Translate("Portal Access Chat", langId));
            _label.Add(30, Xlate.Translate("Primary KServer", langId));
            _label.Add(31, Xlate.Translate("Secondary KServer", langId));
            _label.Add(32, Xlate.Translate("Quick Checkin Period", langId));
            _label.Add(33, Xlate.Translate("Last Reboot Time", langId));
            _label.Add(34, Xlate.Translate("Last Logged In User", langId));
            _label.Add(35, Xlate.Translate("Group ID", langId));
            _label.Add(36, Xlate.Translate("Current User", langId));
            _label.Add(37, Xlate.Translate("Time Zone", langId));
            _label.Add(38, Xlate.Translate("Domain/Workgroup", langId));
            _label.Add(39, Xlate.Translate("Agent GUID", langId));
            _label.Add(40, Xlate.Translate("DNS Computer Name", langId));
            _label.Add(41, Xlate.Translate("CPU Count", langId));
            _label.Add(42, Xlate.Translate("Country", langId));
            _label.Add(43, Xlate.Translate("IPv6 Address", langId));
            _label.Add(44, Xlate.Translate("Working Dir", langId));
        }


        /// <summary>
        /// Virtual so a subclass can supply a different map. It returns the instance's own
        /// dictionary rather than a copy, so a caller that adds or removes entries changes what
        /// later callers see.
        /// </summary>
        public virtual Dictionary<int, string> Columns
        {
            get
            {
                return _d;
            }
        }

        /// <summary>
        /// Like Columns, this returns the live label dictionary, so changes made by a caller
        /// persist on this instance.
        /// </summary>
        public virtual Dictionary<int, string> ColumnLabel
        {
            get
            {
                return _label;
            }
        }
    }

    public class SchemaMap {
        public string Type { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
    }


    public class KaddOnSqlFiles {
        public string SqlFile { get; set; }
    }


    /// <summary>
    /// Carries a query's SQL text together with its id, type and title.
    /// </summary>
    public class VsaFloatStat {
        public int QueryId { get; set; }
        public string QueryType { get; set; }
        public string Title { get; set; }
        public string Sql { get; set; }
    }

    /// <summary>
    /// One row of the agent list. The getters below derive display values from the stored fields
    /// and do not cache them.
    /// </summary>
    public class WR_Agent
    {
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

        public int Status { get; set; }

        public long InstallDate { get; set; }

        public int ThreatCount { get; set; }

        /// <summary>
        /// Prefixes the raw OsType, so "10" becomes "Win 10". A null OsType gives "Win ", because
        /// string concatenation treats null as empty.
        /// </summary>
        public string OsTypeLabel { get
            {
                return "Win " + OsType;
            }
        }

        /// <summary>
        /// Matches Status against Client's status constants. 0 and any value not listed both give
        /// an empty string.
        /// </summary>
        public string StatusInfo
        {
            get
            {
                string statusLabel = "";
                switch (Status)
                {
                    case 0:
                        statusLabel = "";
                        break;
                    case Client.StatusId_Installing:
                        statusLabel = "Installing";
                        break;
                    case Client.StatusId_Installed:
                        statusLabel = "Installed";
                        break;
                    case Client.StatusId_InstallFailure:
                        statusLabel = "Failed Install";
                        break;
                }
                return statusLabel;
            }
        }

        /// <summary>
        /// Returns null, not an empty string, when OnlineStatus is null. Numbers that match no
        /// Client.Online value give "".
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (OnlineStatus == null)
                {
                    return null;
                }

                string status;
                // OnlineStatus is stored as text, so int.Parse throws FormatException if it holds
                // anything other than an integer.
                switch (int.Parse(OnlineStatus))
                {
                    case (int)Client.Online.Offline:
                        status = "GrayDot.png";
                        break;
                    case (int)Client.Online.LoggedIn:
                        // Only an exact empty CurrentUser picks the green dot. A null CurrentUser
                        // is not equal to "" and gets the agent icon instead, and the same holds
                        // for Idle below.
                        status = CurrentUser == "" ? "GreenDot1.png" : "BlueAgent1.png";
                        break;
                    case (int)Client.Online.Idle:
                        status = CurrentUser == "" ? "GreenDot1.png" : "YellowAgent1.png";
                        break;
                    case (int)Client.Online.NoActivity:
                        status = "suspended.png";
                        break;
                    case (int)Client.Online.NoActivity2:
                        status = "FrontGlobe58.png";
                        break;
                    case (int)Client.Online.NotInstalled:
                        status = "agentAlarm-Recovery1.png";
                        break;
                    default:
                        status = "";
                        break;
                }
                return status;
            }
        }
    }

    /// <summary>
    /// Exposes the agent rows under two properties, agents and data, next to the draw number and
    /// two record counts. Nothing in this class keeps the lists or the counts consistent with each
    /// other.
    /// </summary>
    public class WR_AgentListResult : ResultInfo
    {
        //Define the variables to hold the records
        public IList<WR_Agent> agents { get; set; }

        public IList<WR_Agent> data { get; set; }

        public int recordsTotal { get; set; }

        public int recordsFiltered { get; set; }
        public int draw { get; set; }
    }

    /// <summary>
    /// One event log entry. The numeric LogType and EventType each travel with a separate name
    /// string, and EventTime is a long whose unit this class does not set.
    /// </summary>
    public class WindowsEventLog {
        public string AgentGuid { get; set; }

        public int LogType { get; set; }

        public string LogTypeName { get; set; }

        public int EventType { get; set; }

        public string EventTypeName { get; set; }

        public long EventTime { get; set; }

        public string Source { get; set; }

        public string Category { get; set; }

        public string EventId { get; set; }

        public string UserName { get; set; }

        public string ComputerName { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Total is stored separately from Data, so it can describe more rows than Data holds, for
    /// example a full count next to a single page.
    /// </summary>
    public class WindowsEventLogResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<WindowsEventLog> Data { get; set; }
    }

    public class EventLogType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Wraps the list of event log types in an object instead of returning the bare list.
    /// </summary>
    public class EventLogResult
    {
        public IList<EventLogType> EventLogTypes { get; set; }
    }
}
