using System;
using System.IO;
using System.Web;
using Belnetia.Console.Stubs;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Model.API;
using Belnetia.Pridavex.Web.Controllers;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Web
{
    /// <summary>009's console API settings, single sign-on and sites, against the console stand-in; the admin's session by the sessionId cookie.</summary>
    [Collection("db")]
    public class ConsoleSettingsTests : IDisposable
    {
        /// <summary>
        /// Account u1/p1 serves the API tests, ann@x/sso serves the single sign-on tests and u2
        /// holds the accented password. The one site's AccountKeyCode is AAAABBBB.
        /// </summary>
        const string Data = @"{'Accounts':[{'ClientId':'c1','ClientSecret':'s1','UserName':'u1','Password':'p1','GsmKeys':['GSM1']},
            {'ClientId':'c1','ClientSecret':'s1','UserName':'ann@x','Password':'sso','GsmKeys':['GSM1']},
            {'ClientId':'c1','ClientSecret':'s1','UserName':'u2','Password':'pässwört','GsmKeys':['GSM1']}],
          'Sites':[{'GsmKey':'GSM1','SiteId':'S1','SiteName':'One','AccountKeyCode':'AAAABBBB'}],'Endpoints':[],'Threats':[]}";

        readonly ConsoleServer _console;
        readonly string _file = Path.GetTempFileName();
        readonly PortalController _c;

        public ConsoleSettingsTests()
        {
            File.WriteAllText(_file, Data);
            _console = new ConsoleServer(StandIns.FreePort(), _file);
            _console.Start();
            // This also drops the data layer's cached settings and tokens, so the controller talks
            // to this test's console.
            StandIns.Settings("UnityApi-Url", _console.Url);

            // AAAA-BBBB starts invalid and ZZZZ starts valid, so the linking done on save shows up
            // as a flip of both.
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from belnetia.PortalApiSettings; delete from belnetia.PortalSsoSettings; delete from belnetia.PortalInfo;
                delete from hermes.Event; delete from belnetia.AlertJobQueue;
                insert into belnetia.PortalInfo (Id, PortalKey, PartitionId, IsValid) values (newid(), 'AAAA-BBBB', 1, 0), (newid(), 'ZZZZ', 1, 1)");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppContext.BaseDirectory);
            var request = new HttpRequest("", "http://localhost/", "");
            request.Cookies.Add(new HttpCookie("sessionId", "1234"));
            // This has to be set before the controller is built, because the session is looked up
            // through this context.
            HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
            _c = new PortalController();
        }

        public void Dispose()
        {
            // Cleared first so that a later test class does not see this request.
            HttpContext.Current = null;
            _console.Dispose();
            File.Delete(_file);
        }

        static string Scalar(string sql) => ADOGateway.ExecuteScalarString(sql);

        static string Events() => Scalar(@"select string_agg(e.EventEndpoint || ' ' || e.IntervalIncrement || ' ' || t.IntervalTypeDesc, ',' order by e.EventEndpoint)
            from hermes.Event e join hermes.vEventIntervalTypes t on t.EventIntervalTypeId = e.EventIntervalTypeID");

        /// <summary>
        /// The spaces around c1 check that the client id is trimmed, since the stored row is later
        /// found by 'c1'.
        /// </summary>
        static PortalApiSettings Api(string password, int enabled = 1) =>
            new PortalApiSettings { ClientId = " c1 ", ClientSecret = "s1", UserName = "u1", Password = password, GsmKey = "GSM1", ApiEnabled = enabled };

        [Fact]
        public void ApiSettingsSavedEncryptedSitesValidatedEventsSwitchedAndRead()
        {
            Assert.True(_c.SetBelnetiaApiConfig(Api("p1")).Success);
            var stored = Scalar("select Password from belnetia.PortalApiSettings where ClientId = 'c1'");
            Assert.Equal("p1", new Crypto().Decrypt(stored));
            Assert.NotEqual("p1", stored);
            // AAAA-BBBB with its dash dropped matches the site's AccountKeyCode, so it gets SiteId
            // S1 and becomes valid. ZZZZ matches no site and becomes invalid.
            Assert.Equal("AAAA-BBBB:S1:1 ZZZZ::0", Scalar("select string_agg(PortalKey || ':' || coalesce(SiteId, '') || ':' || IsValid, ' ' order by PortalKey) from belnetia.PortalInfo"));
            // With the API enabled, the only event is the alerts consumer, run every 10 minutes.
            Assert.Equal("belnetia.TelsaTia.BelnetiaAlertsConsumer 10 MINUTE", Events());
            var read = _c.GetBelnetiaApiConfig("0");
            // The password comes back empty, so the trailing space is all that is left of it.
            Assert.Equal("u1 GSM1 1 ", $"{read.Result.UserName} {read.Result.GsmKey} {read.Result.ApiEnabled} {read.Result.Password}");

            // Disabling swaps the consumer event for the hourly tasks event and leaves both portal
            // keys valid, so their sum is 2.
            Assert.True(_c.SetBelnetiaApiConfig(Api("p1", 0)).Success);
            Assert.Equal("0 u1", Scalar("select ApiEnabled from belnetia.PortalApiSettings") + " " + _c.GetBelnetiaApiConfig("1234").Result.UserName);
            Assert.Equal("belnetia.TelsaTia.BelnetiaTasks 1 HOUR", Events());
            Assert.Equal("2", Scalar("select sum(IsValid) from belnetia.PortalInfo"));
        }

        [Fact]
        public void ApiPasswordWithAccentsStillSignsIn()
        {
            // Non-ASCII characters must survive encryption and the console sign-in for the site
            // list to load.
            var api = Api("pässwört");
            api.UserName = "u2";
            Assert.True(_c.SetBelnetiaApiConfig(api).Success);
            Assert.Equal("S1", _c.GetSites("0").Sites[0].SiteId);
        }

        [Fact]
        public void ApiCredentialsAndGsmKeyTestedWrongOnesRefused()
        {
            Assert.True(_c.TestBelnetiaApiSettings(Api("p1")).Success);
            // A wrong password fails both the credential check and the GSM key check.
            Assert.False(_c.TestBelnetiaApiSettings(Api("bad")).Success);
            Assert.True(_c.TestBelnetiaApiGsmKey(Api("p1")).Success);
            Assert.False(_c.TestBelnetiaApiGsmKey(Api("bad")).Success);
        }

        [Fact]
        public void ApiSettingsResetStartsTheStatusTask()
        {
            _c.SetBelnetiaApiConfig(Api("p1"));
            // The reset removes the saved settings and leaves both events in place.
            Assert.True(_c.ResetApiSettings("0").Success);
            Assert.Equal("0", Scalar("select count(*) from belnetia.PortalApiSettings"));
            Assert.Equal("belnetia.TelsaTia.BelnetiaAlertsConsumer 10 MINUTE,belnetia.TelsaTia.BelnetiaTasks 1 HOUR", Events());
        }

        [Fact]
        public void SsoSettingsSavedReadTestedLinkedAndReset()
        {
            _c.SetBelnetiaApiConfig(Api("p1"));
            Assert.True(_c.SetBelnetiaSsoSettings(new PortalSsoSettingsDTO { UserName = "ann@x", Password = "sso", SsoEnabled = 1 }).Success);
            // 7 is the admin id the session resolves to. The second number is 1 because the stored
            // password differs from the plain one.
            Assert.Equal("7 1", Scalar("select PridavexAdminId || ' ' || (Password <> 'sso')::int from belnetia.PortalSsoSettings"));
            var sso = _c.GetBelnetiaSsoConfig("0").Result;
            Assert.Equal("ann@x 1 ", $"{sso.UserName} {sso.SsoEnabled} {sso.Password}");
            // Spaces around the user name are trimmed before sign-in.
            Assert.True(_c.TestBelnetiaSsoSettings(new PortalSsoSettings { UserName = " ann@x ", Password = "sso" }).Success);
            Assert.False(_c.TestBelnetiaSsoSettings(new PortalSsoSettings { UserName = "ann@x", Password = "bad" }).Success);
            // The link is the console URL with the GSM key taken from the API settings and the
            // user name URL-encoded, with @ as %40.
            Assert.StartsWith(_console.Url + "/console/GSM1?user=ann%40x", _c.GetAdminSsoLink("0").WebConsoleUrl);

            Assert.True(_c.ResetSsoSettings("0").Success);
            // After the reset no link is made, and the log message says so.
            Assert.Equal("SSODisabled", _c.GetAdminSsoLink("1234").LogMessage);

            // Settings that cannot be read back (a user name stored unencrypted) give a failure result.
            ADOGateway.ExecuteNonQuery("delete from belnetia.PortalSsoSettings; insert into belnetia.PortalSsoSettings (PridavexAdminId, UserName, Password, SsoEnabled) values (7, 'ann@x', '', 1)");
            Assert.Equal("SSOSettingsNotLoaded", _c.GetAdminSsoLink("1234").LogMessage);
        }

        [Fact]
        public void SitesOfTheConsole()
        {
            _c.SetBelnetiaApiConfig(Api("p1"));
            var site = _c.GetSites("0").Sites[0];
            Assert.Equal("S1 One", $"{site.SiteId} {site.SiteName}");
        }
    }
}
