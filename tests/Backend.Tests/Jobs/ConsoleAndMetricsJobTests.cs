/*
 * Runs each job that calls the console or the metrics server once through Execute, against two
 * local servers started for each test on free ports. The constructor writes the console's data
 * file with threat times relative to now, then starts both servers. It points the settings at
 * their URLs, using a console page size of one. It then reseeds one portal, two installed clients
 * with host names, and API credentials stored encrypted. Each fact runs a job and checks either
 * the tables it changed or the files the metrics server wrote under posts. Dispose stops both
 * servers and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Belnetia.Console.Stubs;
using Belnetia.Metrics.Stubs;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Tasks.Jobs;
using Pridavex.Commons.DataAccess.ADO;
using Quartz;
using Xunit;

namespace Backend.Tests.Jobs
{
    /// <summary>The jobs (008) that reach the console and the metrics server, run once through Execute against both
    /// stand-ins, started here on free ports; the data layer's settings point at them (endpoint pages of one).</summary>
    [Collection("db")]
    public class ConsoleAndMetricsJobTests : IDisposable
    {
        /// <summary>
        /// Status shared by both endpoints; version 9.1 is what the status jobs copy into
        /// ClientStatus.
        /// </summary>
        const string Status = "{'BasicInfo':{'Version':'9.1','StatusRefreshTime':'2026-01-02T03:04:05Z'},'ExtendedInfo':{},'EnabledFeatures':{},'Scheduling':{},'TimesAndStats':{},'OSAndVersions':{}}";
        /// <summary>
        /// One account with GSM key GSM1, site S1 under key AAAA-BBBB, endpoints E1/PC1 with policy
        /// Strict and E2/PC2 with policy Default, and two PC1 threats whose LastSeen texts NOW and
        /// OLD the constructor replaces with times.
        /// </summary>
        const string Data = @"{'Accounts':[{'ClientId':'c1','ClientSecret':'s1','UserName':'u1','Password':'p1','GsmKeys':['GSM1']}],
          'Sites':[{'GsmKey':'GSM1','SiteId':'S1','AccountKeyCode':'AAAA-BBBB'}],
          'Endpoints':[{'SiteId':'S1','EndpointId':'E1','HostName':'PC1','PolicyName':'Strict','Status':" + Status + @"},
            {'SiteId':'S1','EndpointId':'E2','HostName':'PC2','PolicyName':'Default','Status':" + Status + @"}],
          'Threats':[{'SiteId':'S1','EndpointId':'E1','HostName':'PC1','FileName':'new.exe','LastSeen':'NOW'},
            {'SiteId':'S1','EndpointId':'E1','HostName':'PC1','FileName':'old.exe','LastSeen':'OLD'}]}";

        readonly string _dir = Path.Combine(Path.GetTempPath(), "jobs" + Guid.NewGuid().ToString("N"));
        readonly ConsoleServer _console;
        readonly MetricsServer _metrics;

        public ConsoleAndMetricsJobTests()
        {
            Directory.CreateDirectory(_dir);
            // new.exe is dated two hours ago, inside the last day, and old.exe ten days ago,
            // outside a day; the "o" format writes round-trip ISO 8601 text.
            File.WriteAllText(Path.Combine(_dir, "console.json"), Data.Replace("NOW", DateTime.UtcNow.AddHours(-2).ToString("o")).Replace("OLD", DateTime.UtcNow.AddDays(-10).ToString("o")));
            _console = new ConsoleServer(StandIns.FreePort(), Path.Combine(_dir, "console.json"));
            _console.Start();
            // Serves notifications.json and writes each received post as a file under posts.
            _metrics = new MetricsServer(StandIns.FreePort(), Path.Combine(_dir, "notifications.json"), Path.Combine(_dir, "posts"));
            _metrics.Start();
            var api = _metrics.Url + "/rmm.metrics/api/";
            // A page size of 1 makes the console return the two endpoints on separate pages; the
            // three metrics URLs share one api base.
            StandIns.Settings("UnityApi-Url", _console.Url, "UnityApi-ConsoleGetEndpoints-PageSize", "1",
                "product-metrics-server-url", api + "plugins/createplugininfo", "product-notification-server-url", api + "notifications/getnotifications",
                "product-errorlog-server-url", api + "errorlogs/adderrors");
            // The stored secret, user and password are the encrypted forms of the console
            // account's s1, u1 and p1; client id c1 stays plain.
            var crypto = new Crypto();
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.PortalApiSettings; delete from belnetia.PortalInfo; delete from belnetia.Clients;
                delete from belnetia.ClientStatus; delete from belnetia.ThreatHistory; delete from belnetia.WrTempData; delete from userIpInfo;
                insert into belnetia.PortalInfo (Id, PortalKey, SiteId, PartitionId) values ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB', 'S1', 1);
                insert into belnetia.Clients (Id, PartitionId, PortalId, StatusId) values (101, 1, '6f9619ff-8b86-d011-b42d-00c04fc964ff', 2), (102, 1, '6f9619ff-8b86-d011-b42d-00c04fc964ff', 2);
                insert into userIpInfo (agentGuid, computerName) values (101, 'PC1'), (102, 'PC2');
                insert into belnetia.PortalApiSettings (PartitionId, ClientId, ClientSecret, UserName, Password, ApiEnabled, GsmKey)
                values (1, 'c1', @s, @u, @p, 1, 'GSM1')",
                ADOGateway.CreateParameter("@s", System.Data.DbType.String, crypto.Encrypt("s1")),
                ADOGateway.CreateParameter("@u", System.Data.DbType.String, crypto.Encrypt("u1")),
                ADOGateway.CreateParameter("@p", System.Data.DbType.String, crypto.Encrypt("p1")));
        }

        public void Dispose()
        {
            // Both servers stop before the folder holding their files is deleted.
            _console.Dispose();
            _metrics.Dispose();
            Directory.Delete(_dir, true);
        }

        static string Q(string sql) => ADOGateway.ExecuteScalarString(sql);
        /// <summary>
        /// Passes a null job context and fails the fact if the task does not finish within a
        /// minute; a faulted task throws out of Wait.
        /// </summary>
        static void Run(IJob job) => Assert.True(job.Execute(null).Wait(TimeSpan.FromMinutes(1)));
        /// <summary>
        /// Reads the one post whose file name starts with the endpoint name and a dash; Single
        /// fails if there are none or several.
        /// </summary>
        string Posted(string name) => File.ReadAllText(Directory.GetFiles(Path.Combine(_dir, "posts"), name + "-*").Single());

        [Fact]
        public void StatusJobsStoreTheConsoleStatusOfInstalledClientsAndRefreshStaleOnes()
        {
            Run(new ApiClientStatusJob());
            // Both installed clients get version 9.1 from the console.
            Assert.Equal("101:9.1,102:9.1", Q("select string_agg(ClientId || ':' || Version, ',' order by ClientId) from belnetia.ClientStatus"));
            // Both versions are cleared; 101's status is made five days old and 102's stays
            // current, with the stale age set to 3 days.
            ADOGateway.ExecuteNonQuery(@"update belnetia.ClientStatus set Version = null, EventDate = getutcdate() - interval '5 days' where ClientId = 101;
                update belnetia.ClientStatus set Version = null where ClientId = 102;
                delete from belnetia.AppConfig; insert into belnetia.AppConfig (KeyId, Value) values ('healthcheck-stale', '3')");
            // Only 101, older than 3 days, is fetched again, so only it gets its version back.
            Run(new EndpointStatushHealthCheckJob());
            Assert.Equal("101:9.1", Q("select string_agg(ClientId || ':' || Version, ',') from belnetia.ClientStatus where Version is not null"));

            // Without the setting the default of 3 days holds: both clients are fresh now.
            ADOGateway.ExecuteNonQuery("update belnetia.ClientStatus set Version = null; delete from belnetia.AppConfig");
            Run(new EndpointStatushHealthCheckJob());
            // Null rather than empty, because string_agg over no rows yields null.
            Assert.Null(Q("select string_agg(ClientId || ':' || Version, ',') from belnetia.ClientStatus where Version is not null"));
        }

        [Fact]
        public void ThreatJobsStoreTheLastDayAndTheSeedNinetyDays()
        {
            Run(new ApiClientThreatsJob());
            // Only new.exe, seen within the last day, is stored.
            Assert.Equal("new.exe", Q("select string_agg(FileName, ',') from belnetia.ThreatHistory where ClientId = 101"));
            // A wr-threatseed row for 101, expiring tomorrow, asks the seed job for the longer
            // history.
            ADOGateway.ExecuteNonQuery("insert into belnetia.WrTempData (TempName, TempValue, ExpireDate, PartitionId) values ('wr-threatseed', '101', getutcdate() + interval '1 day', 1)");
            Run(new ProcessThreatSeedJob());
            // old.exe, ten days old, arrives through the ninety-day seed.
            Assert.Equal("new.exe,old.exe", Q("select string_agg(FileName, ',' order by FileName) from belnetia.ThreatHistory where ClientId = 101"));
            // The seed row is consumed once handled.
            Assert.Equal("0", Q("select count(*) from belnetia.WrTempData"));
        }

        [Fact]
        public void SitesHealthCheckMatchesPortalKeysWithTheConsolesSites()
        {
            // Both portal rows start wrong: AAAA-BBBB on site S0 and invalid, ZZZZ on site S9 and
            // valid.
            ADOGateway.ExecuteNonQuery(@"update belnetia.PortalInfo set SiteId = 'S0', IsValid = 0;
                insert into belnetia.PortalInfo (Id, PortalKey, SiteId, PartitionId, IsValid) values (newid(), 'ZZZZ', 'S9', 1, 1)");
            Run(new BelnetiaSitesHealthCheckJob());
            // AAAA-BBBB is the console's key for S1, so it gets S1 and becomes valid; ZZZZ has no
            // console site, so its SiteId is cleared and it becomes invalid.
            Assert.Equal("AAAA-BBBB:S1:1 ZZZZ::0", Q("select string_agg(PortalKey || ':' || coalesce(SiteId, '') || ':' || IsValid, ' ' order by PortalKey) from belnetia.PortalInfo"));
        }

        [Fact]
        public void UpdateEndpointsPagesInEachSitesPoliciesAfterSkippingPartitionsWithoutTheApiOrAKey()
        {
            // Partition 2 has the API off and partition 3 has no GSM key; each has a client on
            // host PC1 with policy Old.
            ADOGateway.ExecuteNonQuery(@"insert into belnetia.PortalInfo (Id, PortalKey, SiteId, PartitionId) values (newid(), 'AAAA-BBBB', 'S1', 2), (newid(), 'AAAA-BBBB', 'S1', 3);
                insert into belnetia.Clients (Id, PartitionId, StatusId) values (201, 2, 2), (301, 3, 2);
                insert into belnetia.PortalApiSettings (PartitionId, ApiEnabled, GsmKey) values (2, 0, 'GSM1'), (3, 1, null);
                insert into belnetia.ClientStatus (Id, ClientId, HostName, PolicyName) values (newid(), 101, 'PC1', 'Old'), (newid(), 102, 'PC2', 'Old'), (newid(), 201, 'PC1', 'Old'), (newid(), 301, 'PC1', 'Old')");
            Run(new UpdateEndpointsFromConsoleJob());
            // Clients 101 and 102 get Strict and Default from E1 and E2 across two pages of one;
            // 201 and 301 keep Old although 201's host name matches PC1.
            Assert.Equal("101:Strict,102:Default,201:Old,301:Old", Q("select string_agg(ClientId || ':' || PolicyName, ',' order by ClientId) from belnetia.ClientStatus"));
        }

        [Fact]
        public void MetricsAndErrorLogsArePostedAndNotificationsFetched()
        {
            // Partition 1 is the one listed as a client partition; its two clients share D1/I1,
            // and partition 2's two share D2/I2; server guid 777 feeds CustomerId and KServerGuid.
            ADOGateway.ExecuteNonQuery(@"delete from partnerPartitions; delete from siteParams; delete from serverInfo; delete from belnetia.Notifications;
                insert into partnerPartitions (partitionId, partitionType) values (1, 'client');
                insert into siteParams (servername, vsaversion, kserverguid) values ('srv', 9, 777);
                insert into belnetia.Notifications (KeyName, Message) values ('old', 'gone');
                update belnetia.Clients set DeviceMID = 'D1', InstanceMID = 'I1';
                insert into belnetia.Clients (Id, PartitionId, StatusId, DeviceMID, InstanceMID) values (201, 2, 2, 'D2', 'I2'), (202, 2, 2, 'D2', 'I2')");
            Run(new ProductMetricsJob());
            Assert.Contains("\"CustomerId\":777", Posted("createplugininfo"));
            Assert.Contains("\"Installed\":2", Posted("createplugininfo"));
            // Installed 2 and MIDCollisions 1 both match partition 1 alone: two clients sharing
            // one MID pair.
            Assert.Contains("\"MIDCollisions\":1", Posted("createplugininfo"));

            // A 'version' message for 99.0.0, a 'Version' message for 0.1.0, and an 'info' message
            // with an expiry date.
            File.WriteAllText(Path.Combine(_dir, "notifications.json"), @"{'Messages':[{'KeyName':'version','KeyValue':'99.0.0','Message':'newer'},
                {'KeyName':'Version','KeyValue':'0.1.0','Message':'older'},{'KeyName':'info','Message':'hello','ExpireDate':'2030-01-01'}]}");
            Run(new ProductNotificationJob());
            // The 'old' row is gone; the 'info' message and only the 99.0.0 version message
            // remain, stored under the lowercase key.
            Assert.Equal("info:hello,version:newer", Q("select string_agg(KeyName || ':' || Message, ',' order by KeyName) from belnetia.Notifications"));

            // Path.Combine throws if BELNETIA_INSTALL is unset, so this fact needs it.
            var logs = Path.Combine(Environment.GetEnvironmentVariable("BELNETIA_INSTALL"), "Logs");
            Directory.CreateDirectory(logs);
            // Lines in the form time|level|caller|line|message: an error from now, a line from now
            // with an empty level, and an error three days old.
            File.WriteAllLines(Path.Combine(logs, "KServer.log"), new[] {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|Error|KServer.Agents.Checkin|42|lost",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "||KServer.Agents.Mid|43|no level",
                DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss") + "|Error|KServer.Old|7|old" });
            Run(new ErrorLogStatsJob());
            Assert.Contains("\"KServerGuid\":777", Posted("adderrors"));
            Assert.Contains("\"Caller\":\"KServer.Agents.Checkin\",\"LineNumber\":42", Posted("adderrors"));
            // An empty level is posted as an empty string, not dropped.
            Assert.Contains("\"Level\":\"\",\"Caller\":\"KServer.Agents.Mid\",\"LineNumber\":43", Posted("adderrors"));
            // The three-day-old line falls outside the window the job reads.
            Assert.DoesNotContain("KServer.Old", Posted("adderrors"));
        }
    }
}
