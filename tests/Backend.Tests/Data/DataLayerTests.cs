/*
 * Exercises data-layer helpers directly against the shared test database: agent listing, install
 * and command queuing, the threat log, daily counters, config logs and temp values, site keys, Mac
 * log handling and host database figures. xUnit creates a new instance for each fact, so the
 * constructor wipes and reseeds every fact's starting rows. It seeds two orgs, three agents and
 * one site key. Facts add their own rows on top of that. The "db" collection runs these facts one
 * at a time with the other database tests, so no two facts touch the tables at once. Most asserts
 * compare one string built with string_agg, so a mismatch shows every value at once.
 */
using System;
using System.IO;
using System.Linq;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Model.DTO;
using Pridavex.Belnetia.Data;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Data
{
    /// <summary>The data layer's calls that no screen of the tree reaches, called directly (006).</summary>
    [Collection("db")]
    public class DataLayerTests
    {
        /// <summary>
        /// Site key stored on org 1's portal row in the constructor; facts compare against it and
        /// use it to find that row again.
        /// </summary>
        const string Key = "AAAA-BBBB-CCCC-DDDD-EEEE";
        /// <summary>
        /// Admin 7 in partition 1, matching the seeded portal; session "5" and admin 7 match the
        /// appSession row that the agent-list fact inserts.
        /// </summary>
        readonly AdminSessionInfo _user = new AdminSessionInfo { AdminName = "ann", AdminId = 7, SessionId = "5", PartitionId = 1, ScopeName = "Master" };
        readonly BelnetiaHelper _h = new BelnetiaHelper();

        // Org 1 (group 10: pc-a windows 64-bit, mac-b) with a site key; org 2 (group 20: pc-c windows 32-bit) without.
        public DataLayerTests() => ADOGateway.ExecuteNonQuery(@"delete from kasadmin.org; delete from machGroup; delete from machNameTab;
            delete from agentState; delete from userIpInfo; delete from scriptAssignment; delete from belnetia.PortalInfo;
            delete from belnetia.Clients; delete from belnetia.ClientStatus; delete from belnetia.rSession;
            insert into kasadmin.org (id, ref) values (1, 'acme'), (2, 'beta');
            insert into machGroup (machGroupGuid, groupName, orgFK) values (10, 'g.acme', 1), (20, 'g.beta', 2);
            insert into machNameTab (agentGuid, displayName, machGroupGuid) values (101, 'pc-a', 10), (102, 'mac-b', 10), (103, 'pc-c', 20);
            insert into agentState (agentGuid, online) values (101, 1), (102, 1), (103, 0);
            insert into userIpInfo (agentGuid, osType, osInfo) values (101, 'Windows', 'Windows 10 x64'), (102, 'Mac OS X', '10.15'), (103, 'Windows', 'Windows 7');
            insert into belnetia.PortalInfo (Id, PortalKey, SiteId, OrgId, InstallType, PartitionId) values (newid(), @k, 'S1', 1, 0, 1)",
            ADOGateway.CreateParameter("@k", System.Data.DbType.String, Key));

        /// <summary>
        /// Returns the query's single value as a string; with string_agg, a whole table's state
        /// comes back as one comparable line.
        /// </summary>
        static string Scalar(string sql) => ADOGateway.ExecuteScalarString(sql);

        [Fact]
        public void AgentListWithStatusFilteredSortedAndPaged()
        {
            // Client 101 gets status 2 and a status row with 4 threats removed; the appSession row
            // gives session 5 of admin 7 the Master scope and the group filter 'acme'.
            ADOGateway.ExecuteNonQuery(@"insert into belnetia.Clients (Id, PartitionId, StatusId) values (101, 1, 2);
                insert into belnetia.ClientStatus (Id, ClientId, ThreatsRemoved) values (newid(), 101, 4);
                delete from appSession; delete from adminScope; delete from adminIdTab; delete from adminDefaults;
                insert into adminScope (id, ref) values (1, 'Master'); insert into adminIdTab (adminId, adminName) values (7, 'ann');
                insert into adminDefaults (adminName) values ('ann');
                insert into appSession (appSessionId, adminId, adminScopeFK, adminGroupId, groupIdFil) values (5, 7, 1, 1, 'acme')");
            // The name "pc" matches pc-a and pc-c, hence recordsTotal 2; DisplayName DESC orders
            // them pc-c, pc-a, and a page of one row at offset 1 returns pc-a, carrying
            // ThreatsRemoved 4 from its status row, while the 3 passed in comes back as draw.
            var page = _h.GetFilteredAgents(_user, 0, "0", "pc", 3, 1, 1, "DisplayName", "DESC");
            Assert.Equal("3 2 pc-a 4", $"{page.draw} {page.recordsTotal} {page.data.Single().DisplayName} {page.data.Single().ThreatsRemoved}");
            // This overload returns org 1's two agents in name order, mac-b then pc-a, and leaves
            // out org 2's pc-c.
            Assert.Equal("mac-b pc-a", string.Join(" ", _h.GetFilteredAgents(_user, 3).data.Select(a => a.DisplayName)));
            // With "1" and an empty name the result is a plain list, not a page: agents 101 and
            // 102, where 101 carries status 2 from belnetia.Clients and 102, which has no client
            // row, reads 0.
            Assert.Equal("101:2 102:0", string.Join(" ", _h.GetFilteredAgents(_user, 0, "1", "").Select(a => a.AgentGuid + ":" + a.StatusId)));
            // A null name is the refresh call: no group or name filter.
            Assert.Equal("101 102 103", string.Join(" ", _h.GetFilteredAgents(_user, 0, "1", null).Select(a => a.AgentGuid).OrderBy(g => g)));
            // Guids only: the null name again yields all three, and the extra filter text
            // "statusid=2" narrows them to 101, the only client in status 2.
            Assert.Equal("101 102 103|101", string.Join(" ", _h.GetFilteredAgentGuids(_user, 0, "1", null).OrderBy(g => g)) + "|" + string.Join(" ", _h.GetFilteredAgentGuids(_user, 0, "1", null, "statusid=2")));
        }

        [Fact]
        public void InstallCheckRemoveAndCommandsQueueTheProceduresOfTheAgentsOs()
        {
            // Two of the three agents get discovery; 101 and 102 are both org 1's agents and the
            // online ones, so the count alone does not tell which rule picks them.
            Assert.Equal("Scheduled discovery on 2 agents.", _h.CheckBelnetiaInstalled("1", _user, 0).UserMessage);
            // Ids are given out of order; 101 and 102 belong to org 1, which has a site key, and
            // 103 to org 2, which has none, hence Installed 2 and No Site Key 1.
            var install = _h.InstallBelnetia(new ClientListDTO { ClientIds = "101,103,102" }, _user);
            Assert.EndsWith("Installed - 2; No Site Key - 1; Invalid Site Key 0", install.LogMessage);
            // Puts 101 in status 2 before the command calls; the final status and script
            // assertions depend on this state.
            ADOGateway.ExecuteNonQuery("update belnetia.Clients set StatusId = 2 where Id = 101");
            // SelectAll takes every client instead of a list of ids.
            Assert.True(_h.RunAgentCommands(_user, new ClientListDTO { SelectAll = true }, "full-scan").Success);
            _h.RunAgentCommand(_user, new AgentCommand { ClientId = "101", Command = "update" });
            _h.RemoveBelnetia(new ClientListDTO { ClientIds = "101,102" }, _user);
            _h.ScheduleMacStatusScript(_user, "102");
            _h.GetRegistryThreatInfo("101", _user);
            // Final statuses after all calls are 101:5, 102:1 and 103:-1, where 103 is the agent
            // that was refused for want of a site key.
            Assert.Equal("101:5 102:1 103:-1", Scalar("select string_agg(Id || ':' || StatusId, ' ' order by Id) from belnetia.Clients"));
            // Every script the calls queued, as agent:script pairs: six for the Windows agent 101,
            // three for the Mac agent 102 and none for 103.
            Assert.Equal("101:1401400101 101:1401400104 101:1601600102 101:1601600103 101:1601600108 101:1601600119 102:1601600115 102:1601600118 102:1601600122",
                Scalar("select string_agg(agentGuid || ':' || scriptId, ' ' order by agentGuid, scriptId) from scriptAssignment"));
        }

        [Fact]
        public void ThreatLogOfOneAgentPaged()
        {
            // Four threats of agent 101, one, two and three hours old plus one three days old, so
            // a one-day window holds three of them.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.ThreatHistory; insert into belnetia.ThreatHistory (Id, ClientId, EventTime, FileName, Infection)
                values (newid(), 101, getutcdate() - interval '1 hour', 'a.exe', 'Trojan'), (newid(), 101, getutcdate() - interval '2 hour', 'b.exe', 'Worm'),
                       (newid(), 101, getutcdate() - interval '3 hour', 'c.exe', 'Worm'), (newid(), 101, getutcdate() - interval '3 day', 'd.exe', 'Worm')");
            // Page 2 of size 2 over those three rows returns only the third; that it is c.exe
            // shows the rows are ordered newest first.
            var log = _h.GetThreatLog(_user, new AgentLogSearch { AgentGuid = "101", StartTime = DateTime.UtcNow.AddDays(-1), Search = "", Page = 2, PageSize = 2 });
            Assert.Equal("3 c.exe", $"{log.Total} {log.Data.Single().FileName}");
            // "troj" matches only a.exe's 'Trojan', so the search ignores case.
            Assert.Equal(1, _h.GetThreatLog(_user, new AgentLogSearch { AgentGuid = "101", StartTime = DateTime.UtcNow.AddDays(-1), Search = "troj", Page = 1, PageSize = 2 }).Total);
        }

        [Fact]
        public void DailyCountersConfigLogAndTempValues()
        {
            ADOGateway.ExecuteNonQuery("delete from belnetia.DashboardStats; delete from belnetia.ConfigLogs; delete from belnetia.WrTempData");
            // Two calls for stat 8 add 2 and 3; the table ends with ten rows, ids 1 to 10, and
            // only stat 8 is non-zero, at 5.
            new StatisticsHelper().UpdateBelnetiaStats(8, 2, 1, 10);
            new StatisticsHelper().UpdateBelnetiaStats(8, 3, 1, 10);
            Assert.Equal("1:0 2:0 3:0 4:0 5:0 6:0 7:0 8:5 9:0 10:0", Scalar("select string_agg(StatId || ':' || Value, ' ' order by StatId) from belnetia.DashboardStats"));

            // Entry for admin 7 on table PortalInfo; the old and new values are serialised, and
            // the assertion expects JSON with a space after the colon.
            var log = new ConfigLogHelper(1, 7, "PortalInfo");
            log.SetOldValue(new { AutoInstall = 0 });
            log.SetNewValue(new { AutoInstall = 1 });
            log.WriteConfigLogEntry();
            Assert.Equal("7 PortalInfo 1", Scalar("select AdminId || ' ' || TableName || ' ' || (NewValue like '%\"AutoInstall\": 1%')::int from belnetia.ConfigLogs"));

            // An older row, dated a day back, for the same name and key, so the lookup must choose
            // between two rows.
            ADOGateway.ExecuteNonQuery("insert into belnetia.WrTempData (TempName, TempValue, TempValue2, CreationDate, PartitionId) values ('supportLogs', '101', 'old@x', getutcdate() - interval '1 day', 1)");
            new WRTempDataHelper().Insert("supportLogs", "101", "new@x", DateTime.UtcNow.AddDays(7));
            // The value from the later insert wins over old@x for the same TempName and TempValue.
            Assert.Equal("new@x", new WRTempDataHelper().GetLatestValue("supportLogs", "101"));
        }

        [Fact]
        public void SiteKeysOfAgentsAndPortals()
        {
            var sh = new SettingsHelper();
            // Agent 102 sits in group 10 of org 1, so its site id and key come from org 1's portal
            // row; partition 1 lists exactly that one key.
            Assert.Equal($"S1 {Key} 1", $"{sh.GetAgentSiteId("102")} {sh.GetAgentSiteKey("102")} {sh.GetSiteKeyList(1).recordsTotal}");
            // Agent 103's org 2 has no portal row, so it gets no key.
            Assert.Null(sh.GetAgentSiteKey("103"));
#pragma warning disable CS0618
            // The method is marked obsolete; the CS0618 warning is silenced around this call only.
            sh.UpdatePortalInfoSiteId(1, new PortalInfo { PortalKey = Key, SiteId = "S2" });
#pragma warning restore CS0618
            // Looked up by key and partition.
            Assert.Equal("S2", new PortalInfoHelper().GetSiteId(Key, 1));
            sh.SetPortalInfoToInvalid(1, new PortalInfo { PortalKey = Key });
            // IsValid becomes 0 and SiteId becomes null or empty, so the concatenation reads just
            // "0".
            Assert.Equal("0", Scalar("select IsValid || coalesce(SiteId, '') from belnetia.PortalInfo"));
            // Removal is by OrgId "1"; afterwards partition 1 lists no keys.
            sh.RemovePortalInfo(1, new PortalInfo { OrgId = "1" });
            Assert.Equal(0, sh.GetSiteKeyList(1).recordsTotal);
        }

        [Fact]
        public void MacLogsWithoutSuccessLeaveTheClientAndAnEmptyOneMarksTheUninstallFailed()
        {
            // Clients 101 and 103 start at status 5 and client 102 at status 1; only 101 has a
            // status row.
            ADOGateway.ExecuteNonQuery(@"insert into belnetia.Clients (Id, PartitionId, StatusId) values (101, 1, 5), (102, 1, 1), (103, 1, 5);
                insert into belnetia.ClientStatus (Id, ClientId) values (newid(), 101)");
            // A unique folder in the temp path, so runs do not share log files.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(dir, "u.log"), "Removing /usr/local/bin/WSDaemon\nRemoval failed");
            File.WriteAllText(Path.Combine(dir, "i.log"), "Install failed");
            File.WriteAllText(Path.Combine(dir, "e.log"), "");
            var lfc = new LogFileConsumers();
            // Each consumer returns false, because none of these logs reports a success.
            Assert.False(lfc.ConsumeMacUninstallInstallLog("101", "1", Path.Combine(dir, "u.log")));
            Assert.False(lfc.ConsumeMacInstallLog("102", "1", Path.Combine(dir, "i.log")));
            Assert.False(lfc.ConsumeMacUninstallInstallLog("103", "1", Path.Combine(dir, "e.log")));
            // Client 101 keeps status 5 and its status row and 102 stays at 1, while the empty log
            // moves 103 from 5 to 4; one ClientStatus row remains.
            Assert.Equal("101:5 102:1 103:4 1", Scalar("select string_agg(Id || ':' || StatusId, ' ' order by Id) || ' ' || (select count(*) from belnetia.ClientStatus) from belnetia.Clients"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void HostDatabaseCountsAndSize()
        {
            ADOGateway.ExecuteNonQuery(@"delete from administrators; delete from siteParams; insert into administrators (adminName, currentpartitionId) values ('ann', 1);
                insert into siteParams (vsaversion, servername, kserverguid) values (9, 'kserver', 42)");
            var db = new PridavexDatabase();
            // Four counts keyed 1 to 4 for partition "1", expected as 3, 2, 2 and 1 from the rows
            // seeded above.
            Assert.Equal("1:3 2:2 3:2 4:1", string.Join(" ", db.GetPridavexDatabaseCounts("1").Select(c => c.Key + ":" + c.Value)));
            const string connections = "select count(*) from pg_stat_activity where datname = current_database()";
            // The database's open connections are counted before the two size queries and again
            // after them.
            var before = int.Parse(Scalar(connections));
            // The size must be a whole positive number of kilobytes followed by " KB".
            Assert.Matches("^[1-9][0-9]* KB$", db.GetPridavexServerInfo("1").SqlDbSize);
            Assert.Matches("^[1-9][0-9]* KB$", db.GetPridavexServerInfo("1").SqlDbSize);
            // The count after the queries may not exceed the count before, so
            // GetPridavexServerInfo must not leave connections open.
            Assert.InRange(int.Parse(Scalar(connections)), 0, before);
        }
    }
}
