/*
 * Drives the agent-result consumers through Hermes.Runner, with each agent's result files written
 * under a temporary profiles folder that serverInfo points the consumers to. The constructor
 * clears every table involved and seeds org 5 with agents 101 (Windows, x64) and 102 (Mac OS X) in
 * group 11, one portal, and an alert profile enabling alerts 6201 to 6205. Each test writes files
 * with Put, optionally adds a client row with Client, runs a consumer with Run, then checks client
 * status, script assignments and alert rows through Q and Scripts; Dispose removes the serverInfo
 * row and the folder.
 */
using System;
using System.IO;
using Belnetia.Pridavex.Alerts;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Model.Domain;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Consumers
{
    /// <summary>
    /// The consumers of agent procedures' results (013), run as the engine runs them, with the agent's files in the
    /// user-profile folder (101 Windows 64-bit, 102 macOS; both of org 5's site).
    /// </summary>
    [Collection("db")]
    public class ResultConsumerTests : IDisposable
    {
        /// <summary>
        /// A new folder name per instance keeps one test's agent files apart from the next test's.
        /// </summary>
        readonly string _profiles = Path.Combine(Path.GetTempPath(), "profiles-" + Guid.NewGuid().ToString("N"));

        public ResultConsumerTests()
        {
            // Alert output goes to a subfolder of the same temporary tree, so Dispose removes it
            // too.
            Environment.SetEnvironmentVariable("BELNETIA_ALERTS", Path.Combine(_profiles, "alerts"));
            // serverInfo.userProfiles is set to the temporary folder through parameter @p and
            // siteParams names the same server srv, so agent files are looked up under
            // _profiles/<agentGuid>.
            ADOGateway.ExecuteNonQuery(@"delete from siteParams; delete from serverInfo; delete from kasadmin.org; delete from machGroup; delete from machNameTab;
                delete from userIpInfo; delete from tempData; delete from scriptAssignment; delete from belnetia.PortalInfo; delete from belnetia.Clients;
                delete from belnetia.ClientStatus; delete from belnetia.ThreatHistory; delete from belnetia.WrTempData; delete from belnetia.MonitorAlerts;
                delete from belnetia.AlertJobQueue; delete from belnetia.LastAlerts; delete from belnetia.MonitorAlertProfile; delete from belnetia.MonitorAlertConfig;
                insert into siteParams (sessionPeriod, servername) values (600, 'srv');
                insert into serverInfo (servername, userProfiles) values ('srv', @p);
                insert into kasadmin.org (id, ref) values (5, 'acme');
                insert into machGroup (machGroupGuid, orgFK) values (11, 5);
                insert into machNameTab (agentGuid, machGroupGuid, partitionId, displayName) values (101, 11, 1, 'pc1.acme'), (102, 11, 1, 'mac1.acme');
                insert into userIpInfo (agentGuid, osType, osInfo) values (101, 'Windows 10', 'x64'), (102, 'Mac OS X', '');
                insert into belnetia.PortalInfo (Id, PortalKey, OrgId, InstallType, PartitionId) values ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB-CCCC', 5, 0, 1)",
                ADOGateway.CreateParameter("@p", System.Data.DbType.String, _profiles));
            var profile = new MonitorAlertProfile { OwnerId = 7, CreateAlarm = true };
            // Every alert id the tests expect is enabled, so each one can be raised.
            foreach (var id in new[] { 6201, 6202, 6203, 6204, 6205 }) profile.SetAlertEnabled(id, true);
            new MonitorAlertRepo().UpsertMonitorAlertProfile(1, profile);
        }

        public void Dispose()
        {
            // Dropping the serverInfo row keeps later tests in the collection from resolving
            // profiles into the folder deleted on the next line.
            ADOGateway.ExecuteNonQuery("delete from serverInfo");
            if (Directory.Exists(_profiles)) Directory.Delete(_profiles, true);
        }

        /// <summary>
        /// Wraps the agent as a kServerRow named agentGuid and appends any extra rows; for example
        /// Run("X", 102, extra) sends &lt;rows&gt;&lt;kServerRow name="agentGuid"
        /// value="102"/&gt;extra&lt;/rows&gt; to belnetia.TelsaTia.X.
        /// </summary>
        static bool Run(string consumer, int agent, string rows = "") => Hermes.Runner.Create("belnetia.TelsaTia." + consumer,
            $"<rows><kServerRow name=\"agentGuid\" value=\"{agent}\"/>{rows}</rows>").Process();

        /// <summary>Writes the agent's file, in its GetFiles or getfiles folder as the consumer names it (names are case-sensitive here).</summary>
        string Put(int agent, string file, string text)
        {
            var path = Path.Combine(_profiles, agent.ToString(), file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Inserts a client row for the agent under the seeded portal, with the given status and an
        /// install date of now, for consumers that update an existing client.
        /// </summary>
        static void Client(int agent, int statusId) => ADOGateway.ExecuteNonQuery(
            "insert into belnetia.Clients (Id, PartitionId, PortalId, StatusId, InstallDate) values (@a, 1, '6f9619ff-8b86-d011-b42d-00c04fc964ff', @s, getutcdate())",
            ADOGateway.CreateParameter("@a", System.Data.DbType.Decimal, agent), ADOGateway.CreateParameter("@s", System.Data.DbType.Int32, statusId));

        static string Q(string sql) => ADOGateway.ExecuteScalarString(sql);

        /// <summary>
        /// Lists every assignment as scriptId:agent:schedType ordered by script id; string_agg over
        /// no rows gives null, which the tests assert when nothing should be scheduled.
        /// </summary>
        static string Scripts() => Q("select string_agg(scriptId || ':' || agentGuid || ':' || schedType, ',' order by scriptId) from scriptAssignment");

        [Fact]
        public void WindowsInstallSuccessLogInstallsAndFinalises()
        {
            // The success line turns 101 into a client with status 2 on the seeded portal,
            // schedules two scripts with schedType 0, records 101 as wr-threatseed for partition
            // 1, and moves the log aside so that only one belnetiaInstall-*.log remains.
            var log = Put(101, "GetFiles/belnetia/belnetiaInstall.log", "Product: Belnetia SecureAnywhere -- Installation operation completed successfully");
            Assert.True(Run("BelnetiaInstallConsumer", 101));
            Assert.Equal("2|6f9619ff-8b86-d011-b42d-00c04fc964ff", Q("select StatusId || '|' || PortalId from belnetia.Clients where Id = 101"));
            Assert.Equal("1401400102:101:0,1401400104:101:0", Scripts());
            Assert.Equal("101|1", Q("select TempValue || '|' || PartitionId from belnetia.WrTempData where TempName = 'wr-threatseed'"));
            Assert.False(File.Exists(log));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(log), "belnetiaInstall-*.log"));
        }

        [Fact]
        public void FailedInstallsAreMarkedFailedWithAlert6201()
        {
            // 101 has no client row yet, so the failed log must create one with status 3; 102
            // starts at 1 and the script-failed consumer also sets 3. Both raise alert 6201 in
            // MonitorAlerts, and no script is queued.
            Put(101, "GetFiles/belnetia/belnetiaInstall.log", "Installation failed");
            Assert.True(Run("BelnetiaInstallConsumer", 101));
            Assert.Equal("3", Q("select StatusId from belnetia.Clients where Id = 101"));
            Client(102, 1);
            Assert.True(Run("BelnetiaInstallScriptFailedConsumer", 102));
            Assert.Equal("3", Q("select StatusId from belnetia.Clients where Id = 102"));
            Assert.Equal("101,102", Q("select string_agg(AgentGuid::text, ',' order by AgentGuid) from belnetia.MonitorAlerts where AlertId = 6201"));
            Assert.Null(Scripts());
        }

        [Fact]
        public void MacInstallWithIsInstalledFlagInstallsAndFinalises()
        {
            // The Mac consumer reads the flag from the lower-case getfiles folder and accepts the
            // CRLF after the 1.
            Put(102, "getfiles/belnetia/isInstalled.log", "1\r\n");
            Assert.True(Run("BelnetiaMacInstallConsumer", 102));
            Assert.Equal("2", Q("select StatusId from belnetia.Clients where Id = 102"));
            Assert.Equal("1601600115:102:0", Scripts());
        }

        [Fact]
        public void EmptyMacInstallLogMarksTheInstallFailed()
        {
            Client(102, 1);
            // An empty install log counts as a failure and moves the existing client from 1 to 3.
            Put(102, "getfiles/belnetia/belnetiainstall.log", "");
            Assert.True(Run("BelnetiaMacInstallConsumer", 102));
            Assert.Equal("3", Q("select StatusId from belnetia.Clients where Id = 102"));
        }

        [Fact]
        public void UninstallResultsRemoveTheClientOrCheckAgain()
        {
            Client(101, 5);
            Client(102, 5);
            // 102 gets a status row and a script assignment so the test can check that a
            // successful uninstall removes them along with the client.
            ADOGateway.ExecuteNonQuery("insert into belnetia.ClientStatus (Id, ClientId) values (newid(), 102); insert into scriptAssignment (scriptId, agentGuid) values (1401400104, 102)");
            Put(101, "getfiles/belnetia/belnetiauninstall.log", "Removal failed");
            Put(102, "getfiles/belnetia/belnetiauninstall.log", "Successfully removed /usr/local/bin/WSDaemon");
            Assert.True(Run("BelnetiaUninstallConsumer", 101));
            Assert.True(Run("BelnetiaMacUninstallConsumer", 102));
            // 101's failed removal keeps the client at status 4 with Status installedCheck and
            // schedules 1601600153; 102 is gone from Clients and ClientStatus, and its assignment
            // is gone too.
            Assert.Equal("101:4:installedCheck", Q("select string_agg(Id || ':' || StatusId || ':' || Status, ',') from belnetia.Clients"));
            Assert.Equal("1601600153:101:0", Scripts());
            Assert.Equal("0", Q("select count(*) from belnetia.ClientStatus"));
        }

        [Fact]
        public void UninstallScriptFailureAndIsUninstalledCheck()
        {
            Client(101, 5);
            Client(102, 5);
            ADOGateway.ExecuteNonQuery("insert into scriptAssignment (scriptId, agentGuid) values (1601600111, 102)");
            Assert.True(Run("BelnetiaUninstallScriptFailedConsumer", 101));
            // A BelnetiaIsInstalled value of -1 moves 102 to status 11 with no Status text and
            // drops its pending 1601600111 assignment; the script failure on 101 sets status 4 and
            // raises alert 6202.
            Assert.True(Run("BelnetiaIsUninstalledSuccessConsumer", 102, "<kServerRow name=\"BelnetiaIsInstalled\" value=\"-1\"/>"));
            Assert.Equal("101:4,102:11", Q("select string_agg(Id || ':' || StatusId || coalesce(Status, ''), ',' order by Id) from belnetia.Clients"));
            Assert.Equal("101", Q("select AgentGuid from belnetia.MonitorAlerts where AlertId = 6202"));
            Assert.Null(Scripts());
        }

        [Fact]
        public void DiscoveryFlagBecomesAnInstalledClientAndRunsTheStatusScripts()
        {
            // The tempData row flags 101; the consumer creates the client with status 2 and threat
            // count 0, deletes the flag, and schedules the same two scripts as an install, here
            // with schedType 2.
            ADOGateway.ExecuteNonQuery("insert into tempData (tempName, tempValue) values ('GI-WR-Install', '101')");
            Assert.True(Run("BelnetiaDiscoveryConsumer", 101));
            Assert.Equal("2|0", Q("select StatusId || '|' || ThreatCount from belnetia.Clients where Id = 101"));
            Assert.Equal("0", Q("select count(*) from tempData"));
            Assert.Equal("1401400102:101:2,1401400104:101:2", Scripts());
        }

        [Fact]
        public void MacPlistStatusIsStoredAndANewInfectionQueuesAlert6203()
        {
            Client(102, 2);
            // Values come from the PRODUCTSTATUS and HOSTINFO dictionaries, and LastScan is Unix
            // seconds 1700000000. GroupGuid 11 is 102's group from machNameTab, DataStatus reads
            // 100, and Infected 1 queues alert 6203 in AlertJobQueue.
            Put(102, "GetFiles/belnetia/wragentdata.plist", "<plist><dict><key>PRODUCTSTATUS</key><dict><key>Infected</key><integer>1</integer><key>ActiveThreats</key><integer>2</integer><key>LastScan</key><integer>1700000000</integer>" +
                "<key>LatestThreat</key><string>Trojan</string><key>Version</key><string>9.1</string></dict><key>HOSTINFO</key><dict><key>Hostname</key><string>mac1</string><key>InstanceMID</key><string>I1</string></dict></dict></plist>");
            Assert.True(Run("BelnetiaMacPlistStatusConsumer", 102));
            Assert.Equal("2|2023-11-14 22:13:20|9.1|mac1|11|100", Q("select ActiveThreats || '|' || LastScan || '|' || Version || '|' || HostName || '|' || GroupGuid || '|' || DataStatus from belnetia.ClientStatus where ClientId = 102"));
            Assert.Equal("2|I1", Q("select ThreatCount || '|' || InstanceMID from belnetia.Clients where Id = 102 and LastStatusDate is not null"));
            Assert.Equal("102", Q("select AgentGuid from belnetia.AlertJobQueue where AlertId = 6203"));
        }

        [Fact]
        public void RegistryStatusAndThreatsAreStored()
        {
            Client(101, 2);
            // The files follow reg query output: DWORD 0x1 gives 1 active threat, QWORD 0x6553f100
            // is 1700000000 and so gives the same LastScan as the plist test, and the REG_SZ keeps
            // its inner space, as in pc 1.
            Put(101, "GetFiles/belnetia/registrystatus.log", "\r\nHKEY_LOCAL_MACHINE\\SOFTWARE\\Belnetia\\Status\r\n    ActiveThreats    REG_DWORD    0x1\r\n    LastScan    REG_QWORD    0x6553f100\r\n    Hostname    REG_SZ    pc 1\r\n");
            Put(101, "GetFiles/belnetia/activethreats.log", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Belnetia\\Threats\\1\r\n    FileName    REG_SZ    C:\\a\\evil.exe\r\n    Infection    REG_SZ    W32.Trojan\r\n    EventTime    REG_QWORD    0x6553f100\r\n");
            Assert.True(Run("BelnetiaRegistryStatusConsumer", 101));
            Assert.True(Run("BelnetiaRegistryThreatConsumer", 101));
            // A second run over the same file must not add a second history row; the string_agg
            // below would show two entries.
            Assert.True(Run("BelnetiaRegistryThreatConsumer", 101));
            Assert.Equal("1|2023-11-14 22:13:20|pc 1|100", Q("select ActiveThreats || '|' || LastScan || '|' || HostName || '|' || DataStatus from belnetia.ClientStatus where ClientId = 101"));
            Assert.Equal("2023-11-14 22:13:20|C:\\a\\evil.exe|W32.Trojan", Q("select string_agg(EventTime || '|' || FileName || '|' || Infection, ',') from belnetia.ThreatHistory where ClientId = 101"));
        }

        [Fact]
        public void MissingStatusFileSetsDataStatus101AndQueuesAlert6204()
        {
            Client(101, 2);
            // With an existing status row and no registrystatus.log, the consumer marks the row
            // DataStatus 101 and queues alert 6204.
            ADOGateway.ExecuteNonQuery("insert into belnetia.ClientStatus (Id, ClientId, EventDate) values (newid(), 101, getutcdate())");
            Assert.True(Run("BelnetiaRegistryStatusConsumer", 101));
            Assert.Equal("101", Q("select DataStatus from belnetia.ClientStatus"));
            Assert.Equal("101", Q("select AgentGuid from belnetia.AlertJobQueue where AlertId = 6204"));
        }

        [Fact]
        public void RegistryStatusFailureRunsTheCheckAgain()
        {
            // Without any file, the failure consumer only schedules 1601600111 for 101 with
            // schedType 2.
            Assert.True(Run("BelnetiaRegistryStatusFailedConsumer", 101));
            Assert.Equal("1601600111:101:2", Scripts());
        }

        [Fact]
        public void SiteKeyValidationMarksTheKeyValidOrInvalid()
        {
            Client(101, 2);
            Client(102, 2);
            // 101's HPL value is the MD5 hex of portal key AAAA-BBBB-CCCC without its dashes, so
            // it validates; 102's 00 does not.
            Put(101, "GetFiles/belnetia/settings", "HPL=" + new Crypto().Md5HexHashOfString("AAAABBBBCCCC"));
            Put(102, "GetFiles/belnetia/settings", "HPL=00");
            Assert.True(Run("BelnetiaSiteKeyValidationConsumer", 101));
            Assert.True(Run("BelnetiaSiteKeyValidationConsumer", 102));
            // Status holds a code, a message key and a trailing bar, for example
            // 2|apiDataErrorSiteKeyValid|; the invalid key sets StatusId and the code to -2, and
            // only the valid agent gets scripts. The failed consumer then rewrites 101's Status to
            // the ValidatingFailed key.
            Assert.Equal("2:2|apiDataErrorSiteKeyValid|,-2:-2|apiDataErrorSiteKeyInvalid|", Q("select string_agg(StatusId || ':' || Status, ',' order by Id) from belnetia.Clients"));
            Assert.Equal("1401400102:101:2,1401400104:101:0", Scripts());
            Assert.True(Run("BelnetiaSiteKeyValidationFailedConsumer", 101));
            Assert.Equal("2|apiDataErrorSiteKeyValidatingFailed|", Q("select Status from belnetia.Clients where Id = 101"));
        }

        [Fact]
        public void InstalledHealthCheckSettlesInstallingInstalledAndUninstallingClients()
        {
            Client(101, 1);
            Client(102, 2);
            // 103 needs a machNameTab row, because the constructor seeds only 101 and 102.
            ADOGateway.ExecuteNonQuery("insert into machNameTab (agentGuid, machGroupGuid, partitionId) values (103, 11, 1)");
            Client(103, 5);
            var flag = Put(101, "getfiles/belnetia/IsInstalledCheck.txt", "1");
            Put(102, "getfiles/belnetia/IsInstalledCheck.txt", "0");
            Put(103, "getfiles/belnetia/IsInstalledCheck.txt", "0");
            // Flag 1 moves 101 from 1 to 2 and schedules the two scripts; flag 0 moves 102 from 2
            // to 11 with alert 6205 and removes 103, which started at 5. The flag file that was
            // read is deleted.
            Assert.True(Run("VerifyInstalledHealthCheckConsumer", 101));
            Assert.True(Run("VerifyInstalledHealthCheckConsumer", 102));
            Assert.True(Run("VerifyInstalledHealthCheckConsumer", 103));
            Assert.Equal("101:2,102:11", Q("select string_agg(Id || ':' || StatusId, ',' order by Id) from belnetia.Clients"));
            Assert.Equal("1401400102:101:0,1401400104:101:0", Scripts());
            Assert.Equal("102", Q("select AgentGuid from belnetia.AlertJobQueue where AlertId = 6205"));
            Assert.False(File.Exists(flag));
        }
    }
}
