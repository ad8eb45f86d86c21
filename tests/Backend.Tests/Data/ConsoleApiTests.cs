/*
 * Tests BelnetiaApiHelper, SettingsHelper and BelnetiaHelper against a ConsoleServer on a free
 * port, whose accounts, sites, endpoints and threats come from JSON in a temporary file. The
 * constructor writes that data with hour-long tokens, starts the server, and points the
 * UnityApi-Url setting at it. It then seeds partition 1 with encrypted API credentials, a portal
 * on site S1, and client 101 whose computer name is PC1. Tests call the helpers and read stored
 * status, threats and site flags back with Scalar; Dispose stops the server and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using Belnetia.Console.Stubs;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Model.API;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Data
{
    /// <summary>The console API client (006 BelnetiaApiHelper) against the console stand-in, started here on a free port.</summary>
    [Collection("db")]
    public class ConsoleApiTests : IDisposable
    {
        /// <summary>
        /// Both accounts share client id c1 and key GSM1 but differ in user and password, which
        /// separates the API login from the SSO login. The site's AccountKeyCode equals the seeded
        /// PortalKey, and WriteData replaces NOW and OLD with times.
        /// </summary>
        const string Data = @"{'Accounts':[{'ClientId':'c1','ClientSecret':'s1','UserName':'u1','Password':'p1','GsmKeys':['GSM1']},
            {'ClientId':'c1','ClientSecret':'s1','UserName':'ann@x','Password':'sso','GsmKeys':['GSM1']}],
          'Sites':[{'GsmKey':'GSM1','SiteId':'S1','SiteName':'One','AccountKeyCode':'AAAA-BBBB'}],
          'Endpoints':[{'SiteId':'S1','EndpointId':'E1','HostName':'PC1','PolicyId':'P1','PolicyName':'Default',
            'Status':{'HostName':'PC1','BasicInfo':{'ActiveThreats':2,'Version':'9.1','Infected':true,'StatusRefreshTime':'2026-01-02T03:04:05Z'},'ExtendedInfo':{'DaysRemaining':30},
              'EnabledFeatures':{'ProtectionEnabled':true},'Scheduling':{},'TimesAndStats':{'ScanCount':5},'OSAndVersions':{'InternalIP':'10.0.0.5'}}}],
          'Threats':[{'SiteId':'S1','EndpointId':'E1','HostName':'PC1','FileName':'new.exe','MalwareGroup':'Trojan','LastSeen':'NOW'},
            {'SiteId':'S1','EndpointId':'E1','HostName':'PC1','FileName':'old.exe','MalwareGroup':'Worm','LastSeen':'OLD'}]}";

        readonly ConsoleServer _console;
        readonly string _file = Path.GetTempFileName();
        readonly BelnetiaApiHelper _api = new BelnetiaApiHelper();

        public ConsoleApiTests()
        {
            WriteData(3600);
            _console = new ConsoleServer(StandIns.FreePort(), _file);
            _console.Start();
            StandIns.Settings("UnityApi-Url", _console.Url);

            var crypto = new Crypto();
            // Secret, user name and password are stored encrypted with Crypto, while the client id
            // and GSM key stay plain; 101's computer name PC1 equals the endpoint's host name.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.PortalApiSettings; delete from belnetia.PortalInfo; delete from belnetia.Clients;
                delete from belnetia.ClientStatus; delete from belnetia.ThreatHistory; delete from userIpInfo;
                insert into belnetia.PortalInfo (Id, PortalKey, SiteId, PartitionId) values ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB', 'S1', 1);
                insert into belnetia.Clients (Id, PartitionId, PortalId, StatusId) values (101, 1, '6f9619ff-8b86-d011-b42d-00c04fc964ff', 2);
                insert into userIpInfo (agentGuid, computerName) values (101, 'PC1');
                insert into belnetia.PortalApiSettings (PartitionId, ClientId, ClientSecret, UserName, Password, ApiEnabled, GsmKey)
                values (1, 'c1', @s, @u, @p, 1, 'GSM1')",
                ADOGateway.CreateParameter("@s", System.Data.DbType.String, crypto.Encrypt("s1")),
                ADOGateway.CreateParameter("@u", System.Data.DbType.String, crypto.Encrypt("u1")),
                ADOGateway.CreateParameter("@p", System.Data.DbType.String, crypto.Encrypt("p1")));
        }

        /// <summary>
        /// NOW becomes two hours ago and OLD ten days ago, so the threat tests can tell a recent
        /// threat from an old one; TokenSeconds is inserted ahead of Accounts to set how long
        /// tokens last.
        /// </summary>
        void WriteData(int tokenSeconds) => File.WriteAllText(_file, Data.Replace("NOW", DateTime.UtcNow.AddHours(-2).ToString("o"))
            .Replace("OLD", DateTime.UtcNow.AddDays(-10).ToString("o")).Replace("'Accounts'", $"'TokenSeconds':{tokenSeconds},'Accounts'"));

        public void Dispose()
        {
            _console.Dispose();
            File.Delete(_file);
        }

        static string Scalar(string sql) => ADOGateway.ExecuteScalarString(sql);

        [Fact]
        public void SitesOfThePartitionsConsoleKey()
        {
            var sites = _api.GetSites(1);
            Assert.Equal(1, sites.TotalCount);
            Assert.Equal("AAAA-BBBB", sites.Sites.Single().AccountKeyCode);
        }

        [Fact]
        public void StoredCredentialsWorkAndWrongOnesAreRefused()
        {
            // The stored credentials test as working. A bad password fails both checks, the right
            // one passes the GSM key check, and GSM2 fails because the account lists only GSM1.
            Assert.Equal("working", new SettingsHelper().GetBelnetiaApiSettings(1, false, true).CredStatus);
            var wrong = new PortalApiSettings { ClientId = "c1", ClientSecret = "s1", UserName = "u1", Password = "bad", GsmKey = "GSM1" };
            Assert.False(_api.TestBelnetiaApiSettings(1, wrong).Success);
            Assert.False(_api.TestBelnetiaApiGsmKey(1, wrong).Success);
            wrong.Password = "p1";
            Assert.True(_api.TestBelnetiaApiGsmKey(1, wrong).Success);
            wrong.GsmKey = "GSM2";
            Assert.False(_api.TestBelnetiaApiGsmKey(1, wrong).Success);
        }

        [Fact]
        public void SsoCredentialsAndLink()
        {
            var sso = new PortalSsoSettings { UserName = "ann@x", Password = "sso", SsoEnabled = 1 };
            Assert.True(_api.TestBelnetiaSsoSettings(1, sso).Success);
            // The link carries the GSM key in its path and the user name URL-encoded, with @ as
            // %40.
            Assert.StartsWith(_console.Url + "/console/GSM1?user=ann%40x", _api.GetBelnetiaSsoLink(1, sso).WebConsoleUrl);
            sso.Password = "bad";
            Assert.False(_api.TestBelnetiaSsoSettings(1, sso).Success);
            Assert.False(_api.GetBelnetiaSsoLink(1, sso).Success);
        }

        [Fact]
        public void StatusAndThreatsOfOneEndpointAreStoredForTheAgent()
        {
            Assert.True(_api.GetCurrentClientStatusApi("101", 1).Success);
            // Infected true is stored as 1, DaysRemaining comes from ExtendedInfo, and DataStatus
            // is 200 for data read from the console.
            Assert.Equal("PC1|2|1|30|Default|200", Scalar("select HostName || '|' || ActiveThreats || '|' || Infected || '|' || DaysRemaining || '|' || PolicyName || '|' || DataStatus from belnetia.ClientStatus where ClientId = 101"));
            Assert.True(_api.GetCurrentClientThreatsApi("101", 1, 1).Success);
            // A second call adds no duplicate, and the ten-day-old old.exe is not stored, which
            // leaves only new.exe.
            Assert.True(_api.GetCurrentClientThreatsApi("101", 1, 1).Success);
            Assert.Equal("new.exe Trojan", Scalar("select string_agg(FileName || ' ' || Infection, ',') from belnetia.ThreatHistory where ClientId = 101"));
        }

        [Fact]
        public void StatusAndThreatPassesOverInstalledClientsAndPolicyUpdate()
        {
            _api.ProcessBelnetiaUnityApiStatusTask();
            _api.ProcessBelnetiaUnityApiThreatTask();
            Assert.Equal("9.1", Scalar("select Version from belnetia.ClientStatus where ClientId = 101"));
            Assert.NotNull(Scalar("select ApiLastStatusCall from belnetia.PortalApiSettings where PartitionId = 1"));
            Assert.Equal("new.exe", Scalar("select string_agg(FileName, ',') from belnetia.ThreatHistory where ClientId = 101"));

            // The endpoint is matched by host name PC1, so client 101's stored policy name becomes
            // Strict.
            _api.UpdateEndpointPolicy(new EndpointSummary { HostName = "PC1", PolicyId = "P2", PolicyName = "Strict" }, 1);
            Assert.Equal("Strict", Scalar("select PolicyName from belnetia.ClientStatus where ClientId = 101"));
        }

        [Fact]
        public void StatusInfoOfOneAgentIsRefreshedFromTheConsole()
        {
            ADOGateway.ExecuteNonQuery("delete from machNameTab; insert into machNameTab (agentGuid, displayName) values (101, 'pc1')");
            var s = new BelnetiaHelper().GetStatusInfo(new Belnetia.Pridavex.Common.Models.AdminSessionInfo { PartitionId = 1 }, "101").ClientStatus;
            // The host name comes from the console and the display name from machNameTab; the
            // console data has no last-scan time, so LastScan stays 0 while UpdateTime is set.
            Assert.Equal("PC1 2 pc1 True", $"{s.Hostname} {s.ActiveThreats} {s.DisplayName} {s.UpdateTime > 0 && s.LastScan == 0}");
            Assert.Equal("new.exe", Scalar("select string_agg(FileName, ',') from belnetia.ThreatHistory where ClientId = 101"));
        }

        [Fact]
        public void SitesAreValidatedAgainstTheConsole()
        {
            // The seeded portal loses its site and validity, and validation restores S1 and 1
            // because its key matches the console's site; ZZZZ, whose S9 the console does not
            // have, has its site cleared and is marked invalid.
            ADOGateway.ExecuteNonQuery(@"update belnetia.PortalInfo set SiteId = null, IsValid = 0;
                insert into belnetia.PortalInfo (Id, PortalKey, SiteId, PartitionId, IsValid) values (newid(), 'ZZZZ', 'S9', 1, 1)");
            new SettingsHelper().ValidateSites(1);
            Assert.Equal("AAAA-BBBB:S1:1 ZZZZ::0", Scalar("select string_agg(PortalKey || ':' || coalesce(SiteId, '') || ':' || IsValid, ' ' order by PortalKey) from belnetia.PortalInfo"));
        }

        [Fact]
        public void ExpiredTokenIsRenewedAndARefusedOneReplaced()
        {
            WriteData(30); // the client counts a token as expired 30 s early: at once
            Assert.NotNull(_api.GetSites(1));
            Assert.NotNull(_api.GetSites(1));
            // The first call gets a password grant; its token already counts as expired, so the
            // second call uses refresh_token.
            Assert.Equal(new[] { "password", "refresh_token" }, _console.Grants);

            WriteData(3600);
            // Clearing partition 1's cached token forces a new password grant. After RevokeTokens
            // the next call returns null without a new grant, and the call after that logs in
            // again, which gives the final list of four grants.
            new SessionManager().ClearAuthTokenCache(1);
            Assert.NotNull(_api.GetSites(1));
            _console.RevokeTokens();
            Assert.Null(_api.GetSites(1));
            Assert.NotNull(_api.GetSites(1));
            Assert.Equal(new[] { "password", "refresh_token", "password", "password" }, _console.Grants);
        }
    }
}
