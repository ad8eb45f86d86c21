/*
 * Runs each scheduled job once through Execute with a null context, the way Quartz calls it. Each
 * fact then checks the rows the job leaves behind, most often the scripts queued in
 * scriptAssignment. The Agents SQL reseeds one org with four agents, three Windows and one Mac,
 * plus an auto-install portal; facts prepend it and then add their own rows. The "db" collection
 * runs these one at a time with the other database tests. The last fact starts the scheduler
 * program itself and waits for a job to write the product version.
 */
using System;
using System.Diagnostics;
using System.IO;
using Belnetia.Pridavex.Tasks.Jobs;
using Pridavex.Commons.DataAccess.ADO;
using Quartz;
using Xunit;

namespace Backend.Tests.Jobs
{
    /// <summary>The scheduled jobs (008), each run once through its Execute as Quartz runs it, and the scheduler start running them.</summary>
    [Collection("db")]
    public class JobTests
    {
        /// <summary>
        /// Org 5 with group 11 holds pc1, mac1, srv1 and pc2 in partition 1, and one portal with
        /// AutoInstall 1; clients, statuses, temp rows and queued scripts are emptied so each fact
        /// sees only what it adds.
        /// </summary>
        const string Agents = @"delete from belnetia.PortalInfo; delete from belnetia.Clients; delete from belnetia.ClientStatus; delete from belnetia.WrTempData;
            delete from belnetia.ExclusionRules; delete from viewDef; delete from machNameTab; delete from machGroup; delete from userIpInfo;
            delete from scriptAssignment; delete from agentState; delete from kasadmin.org;
            insert into kasadmin.org (id, ref) values (5, 'acme');
            insert into machGroup (machGroupGuid, groupName, orgFK) values (11, 'acme', 5);
            insert into machNameTab (agentGuid, displayName, machGroupGuid, partitionId) values (101, 'pc1', 11, 1), (104, 'mac1', 11, 1), (105, 'srv1', 11, 1), (106, 'pc2', 11, 1);
            insert into userIpInfo (agentGuid, osType, osInfo) values (101, 'Windows 10', 'x64'), (104, 'Mac OS X', ''), (105, 'Windows 10', 'x64'), (106, 'Windows 10', 'x64');
            insert into belnetia.PortalInfo (Id, PortalKey, SiteId, OrgId, InstallType, AutoInstall, PartitionId) values
                ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB-CCCC-DDDD-EEEE', 'S1', 5, 0, 1, 1);";

        static string Q(string sql) => ADOGateway.ExecuteScalarString(sql);
        /// <summary>
        /// Scripts of one schedType as scriptId:agentGuid:actionAdmin, ordered by agent and then
        /// script.
        /// </summary>
        static string Scripts(int schedType) => Q($"select string_agg(scriptId || ':' || agentGuid || ':' || actionAdmin, ',' order by agentGuid, scriptId) from scriptAssignment where schedType = {schedType}");
        static void Run(IJob job) => Assert.True(job.Execute(null).Wait(TimeSpan.FromMinutes(1)));

        [Fact]
        public void AutoInstallQueuesTheInstallCheckButNotForAnAgentExcludedByARule()
        {
            // pc2 is removed, and an active exclusion rule uses the Servers view, which matches
            // names like srv*.
            ADOGateway.ExecuteNonQuery(Agents + @"delete from machNameTab where agentGuid = 106;
                insert into viewDef (viewId, viewName, useMachFil, overMachFil) values (4, 'Servers', 1, 'srv*');
                insert into belnetia.ExclusionRules (Id, Name, ViewId, PartitionId, IsActive) values ('1f9619ff-8b86-d011-b42d-00c04fc964ff', 'No servers', 4, 1, 1)");
            Run(new AutoInstallJob());
            // pc1 and mac1 get client rows at status 1, while srv1, caught by the rule's view,
            // gets none.
            Assert.Equal("101:1,104:1", Q("select string_agg(Id || ':' || StatusId, ',' order by Id) from belnetia.Clients"));
            // Each queued agent gets a different script as schedType 2, run as *system*.
            Assert.Equal("1601600108:101:*system*,1601600118:104:*system*", Scripts(2));
        }

        [Fact]
        public void ProcessInstallHandlesWrInstallRows()
        {
            // pc2 loses its group; three wr-install rows carry -1 for pc1, 1 for mac1 and 0 for
            // pc2.
            ADOGateway.ExecuteNonQuery(Agents + @"update machNameTab set machGroupGuid = null where agentGuid = 106;
                insert into belnetia.WrTempData (TempName, TempValue, TempValue2, ExpireDate, PartitionId) values
                ('wr-install', '101', '-1', now() + interval '1 day', 1), ('wr-install', '104', '1', now() + interval '1 day', 1), ('wr-install', '106', '0', now() + interval '1 day', 1)");
            Run(new ProcessInstallJob());
            // mac1 ends at status 2 and groupless pc2 at -1, while pc1 with -1 gets no client row.
            Assert.Equal("104:2,106:-1", Q("select string_agg(Id || ':' || StatusId, ',' order by Id) from belnetia.Clients"));
            // pc1 and mac1 each get one script as schedType 0; pc2 gets none.
            Assert.Equal("1401400100:101:*system*,1601600115:104:*system*", Scripts(0));
            // All wr-install rows are consumed.
            Assert.Equal("0", Q("select count(*) from belnetia.WrTempData"));
        }

        [Fact]
        public void HealthChecksQueueTheInstalledAndStatusChecks()
        {
            // Clients 101 and 104 are at status 2 and 106 at 1; 101's status row has an empty
            // device MID and no instance MID, while 104's has both.
            ADOGateway.ExecuteNonQuery(Agents + @"insert into belnetia.Clients (Id, PartitionId, StatusId) values (101, 1, 2), (104, 1, 2), (106, 1, 1);
                insert into belnetia.ClientStatus (Id, ClientId, DeviceMID, InstanceMID) values (newid(), 101, '', null), (newid(), 104, 'D', 'I')");
            Run(new UninstalledEndPointHealthCheckJob());
            // One script each for the two clients at status 2; 106 gets none.
            Assert.Equal("1601600153:101:*system*,1601600157:104:*system*", Scripts(0));
            Run(new EndPointMidsHealthCheck());
            // Only 101, whose MIDs are missing, gets two scripts, as schedType 2 under kDefault.
            Assert.Equal("1401400102:101:kDefault,1401400104:101:kDefault", Scripts(2));
        }

        [Fact]
        public void RemediationChecksAgainClientsStuckInstallingUninstallingOrUnknownToTheConsole()
        {
            // The API is on for partition 1; 101 at status 1 and 104 at status 5 have both been
            // unchanged for two hours, 105 at status 2 changed a minute ago with DataStatus 201,
            // and 106 at status 1 changed just now.
            ADOGateway.ExecuteNonQuery(Agents + @"delete from belnetia.PortalApiSettings; insert into belnetia.PortalApiSettings (PartitionId, ApiEnabled) values (1, 1);
                insert into belnetia.Clients (Id, PartitionId, StatusId, StatusUpdateDate) values (101, 1, 1, now() - interval '2 hours'),
                    (104, 1, 5, now() - interval '2 hours'), (105, 1, 2, now() - interval '1 minute'), (106, 1, 1, now());
                insert into belnetia.ClientStatus (Id, ClientId, DataStatus) values (newid(), 105, 201)");
            Run(new EndpointRemediationJob());
            // Clients 101, 104 and 105 get one script each; 106 gets none.
            Assert.Equal("1601600153:101,1601600157:104,1401400102:105", Q("select string_agg(scriptId || ':' || agentGuid, ',' order by agentGuid) from scriptAssignment"));
            // Three clients end with a Status value, the same count as the queued scripts.
            Assert.Equal("3", Q("select count(*) from belnetia.Clients where Status is not null"));
        }

        [Fact]
        public void MidCollisionsKeepEveryPairsEndpointsInStep()
        {
            // The pairs D1/I1 (101, 102) and D2/I2 (103, 104) collide, 105 is unique, and 106 and
            // 107 have no MIDs; the table already holds 101 with an alert and 109, which is not a
            // client.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.Clients; delete from belnetia.DuplicatedMidEndPoints;
                insert into belnetia.Clients (Id, PartitionId, StatusId, DeviceMID, InstanceMID) values
                    (101, 1, 2, 'D1', 'I1'), (102, 1, 2, 'D1', 'I1'), (103, 1, 2, 'D2', 'I2'), (104, 1, 2, 'D2', 'I2'), (105, 1, 2, 'D3', 'I3'), (106, 1, 2, null, null), (107, 1, 2, null, null);
                insert into belnetia.DuplicatedMidEndPoints (Id, EndpointAgentGuid, PartitionId, CreatedAlert) values (newid(), 101, 1, 1), (newid(), 109, 1, 0)");
            Run(new MidCollisionsHealthCheckJob());
            // Every endpoint of both pairs is listed; 101 keeps CreatedAlert 1, new rows start at
            // 0, 109 is dropped, and the two null-MID clients are not paired.
            Assert.Equal("101:1,102:0,103:0,104:0", Q("select string_agg(EndpointAgentGuid || ':' || CreatedAlert, ',' order by EndpointAgentGuid) from belnetia.DuplicatedMidEndPoints"));

            // Each DeviceMID becomes unique, so no pair is left.
            ADOGateway.ExecuteNonQuery("update belnetia.Clients set DeviceMID = 'D' || Id");
            Run(new MidCollisionsHealthCheckJob());
            Assert.Equal("0", Q("select count(*) from belnetia.DuplicatedMidEndPoints"));
        }

        [Fact]
        public void MopRemovesThePartitionsClientsOfDeletedAgents()
        {
            ADOGateway.ExecuteNonQuery(Agents + @"delete from belnetia.DuplicatedMidEndPoints;
                insert into belnetia.Clients (Id, PartitionId, StatusId) values (101, 1, 2), (199, 1, 2), (299, 2, 2);
                insert into belnetia.ClientStatus (Id, ClientId) values (newid(), 101), (newid(), 199);
                insert into belnetia.DuplicatedMidEndPoints (Id, EndpointAgentGuid, PartitionId) values (newid(), 199, 1)");
            // Client 199 has no agent in machNameTab; its client, status and duplicate rows are
            // removed.
            Run(new MopJob());
            // Client 101, whose agent exists, stays, and 299 of partition 2 stays too.
            Assert.Equal("101,299", Q("select string_agg(Id::text, ',' order by Id) from belnetia.Clients"));
            Assert.Equal("101", Q("select string_agg(ClientId::text, ',') from belnetia.ClientStatus"));
            Assert.Equal("0", Q("select count(*) from belnetia.DuplicatedMidEndPoints"));
        }

        [Fact]
        public void PeriodicCleanupRunsTheThreeProcedures()
        {
            // Each of the three tables has one row 40 days old and one current row.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.LastAlerts; delete from belnetia.MonitorAlerts; delete from belnetia.ConfigLogs;
                insert into belnetia.LastAlerts (AgentGuid, AlertDateTime) values (1, now() - interval '40 days'), (2, now());
                insert into belnetia.MonitorAlerts (AgentGuid, EventDateTime) values (1, now() - interval '40 days'), (2, now());
                insert into belnetia.ConfigLogs (AdminId, CreatedDateTime) values (1, now() - interval '40 days'), (2, now())");
            // Internal, as Quartz makes it.
            Run((IJob)Activator.CreateInstance(typeof(MopJob).Assembly.GetType("Belnetia.Pridavex.Tasks.Jobs.PeriodicDbCleanupJob"), true));
            // Only the current rows, id 2, survive in each table.
            Assert.Equal("2,2,2", Q("select (select string_agg(AgentGuid::text, ',') from belnetia.LastAlerts) || ',' || (select string_agg(AgentGuid::text, ',') from belnetia.MonitorAlerts) || ',' || (select string_agg(AdminId::text, ',') from belnetia.ConfigLogs)"));
        }

        [Fact]
        public void SetProductInfoStoresTheInstalledWebVersionOnce()
        {
            // Two rows for the same key.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.ProductInfo;
                insert into belnetia.ProductInfo (Id, partitionId, keyName, latestVersion) values (1, 1, 'Belnetia', 'a'), (2, 1, 'Belnetia', 'b')");
            Run(new SetProductInfoJob());
            var dll = Path.Combine(Belnetia.RMM.Common.Paths.PathHelper.GetBelnetiaRootPath(), "Web", "Belnetia", "bin", "Belnetia.Pridavex.Web.dll");
            // Both rows give way to one with Id 1005 holding the web assembly's product version,
            // read from the DLL under the root path.
            Assert.Equal("1005:" + FileVersionInfo.GetVersionInfo(dll).ProductVersion, Q("select string_agg(Id || ':' || latestVersion, ',') from belnetia.ProductInfo"));
        }

        [Fact]
        public void SchedulerStartLoadsTheInstalledJobsThroughTheShippedMap()
        {
            // A row appears only once a job started by the scheduler writes the version.
            ADOGateway.ExecuteNonQuery("delete from belnetia.ProductInfo");
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Backend.slnx"))) dir = Path.GetDirectoryName(dir);
            // The scheduler's start program runs under mono from its Debug build output, found by
            // walking up to the folder holding Backend.slnx.
            using (var start = Process.Start(new ProcessStartInfo("mono", Path.Combine(dir, "Belnetia.RMM.QScheduler/Start/bin/Debug/net48/Belnetia.RMM.QScheduler.Start.exe")) { UseShellExecute = false }))
            {
                try
                {
                    // Polls every half second for up to 60 seconds.
                    var until = DateTime.Now.AddSeconds(60);
                    while (Q("select latestVersion from belnetia.ProductInfo") == null && DateTime.Now < until) System.Threading.Thread.Sleep(500);
                    Assert.NotNull(Q("select latestVersion from belnetia.ProductInfo"));
                }
                finally
                {
                    // Killed whether or not the assert passes, so the scheduler does not outlive
                    // the test.
                    start.Kill();
                }
            }
        }
    }
}
