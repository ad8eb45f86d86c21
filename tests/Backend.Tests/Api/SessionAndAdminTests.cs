/*
 * Tests AppSessionController and AdminController jobs, and the run-now scripts of
 * AgentProcedureController. Each is called both with session id 1234 and with "0", which takes the
 * session from the sessionId cookie. The constructor seeds web-service session 98765432101234 for
 * app session 1234 and three named scripts, then sets an HttpContext with that cookie for the
 * whole test, which Dispose clears. The tests cover reads, extending and expiring sessions,
 * failure answers for the unknown session 999, theme and page defaults, and the run-now favourites
 * with their partition and default fallbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    /// <summary>AppSession and Admin controller jobs (and the run-now batch), by session id and by the sessionId cookie ("0").</summary>
    [Collection("db")]
    public class SessionAndAdminTests : IDisposable
    {
        public SessionAndAdminTests()
        {
            // Clears favourites, run state and stored admin defaults so each test starts from
            // none. Script 1405 is the only one of the default run-now ids given a name here.
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from adminRunNow; delete from scriptIdTab;
                delete from scriptThenElse; delete from scriptStatus; delete from scriptAssignment;
                delete from belnetia.appadmindefaults; delete from belnetia.appadminwebdefaults;
                insert into wsSession (sessionId, appSessionId) values (98765432101234, 1234);
                insert into scriptIdTab (scriptId, scriptName) values (12, 'Lock'), (40, 'Reboot'), (1405, 'Lock Workstation')");
            // With a context set, Mono reads config sections through the web host, which needs the app's paths.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppContext.BaseDirectory);
            // Every test runs in cookie mode, where a "0" argument resolves to session 1234
            // through this cookie.
            var request = new HttpRequest("", "http://localhost/", "");
            request.Cookies.Add(new HttpCookie("sessionId", "1234"));
            HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
        }

        /// <summary>
        /// Clears the context so that classes run later do not see cookie mode.
        /// </summary>
        public void Dispose() { HttpContext.Current = null; }

        static string Scalar(string sql) { return ADOGateway.ExecuteScalarString(sql); }

        [Fact]
        public void SessionInfoByIdCookieAndWebServiceId()
        {
            var c = new AppSessionController();
            Assert.Equal("ann", c.GetSessionInfo("1234").AdminName);
            // "0" resolves through the cookie to 1234, whose web-service session id is returned.
            Assert.Equal("98765432101234", c.GetSessionInfo("0").WsSessionId);
            Assert.Equal("1234", c.GetWebServiceSessionInfo("98765432101234").SessionId);
        }

        [Fact]
        public void ExtendSessionAndWebServiceSessionByCookie()
        {
            var c = new AppSessionController();
            // Extending by cookie sets appSession's expiration, and the web-service call sets
            // wsSession's lastActivity.
            Assert.True(c.ExtendSessionTimeout("0").Success);
            Assert.NotNull(Scalar("select sessionExpiration from appSession"));
            Assert.True(c.ExtendWebServiceSessionTimeout("0").Success);
            Assert.NotNull(Scalar("select lastActivity from wsSession"));
        }

        [Fact]
        public void ExpireSessionByCookieAndAdminSessionById()
        {
            var c = new AppSessionController();
            // Ending the cookie session deletes its web-service session. A lookup that then finds
            // none answers SessionId "-1".
            var r0 = c.ExpireSession("0"); Assert.True(r0.Success, r0.LogMessage);
            Assert.Equal("0", Scalar("select count(*) from wsSession"));
            Assert.Equal("-1", c.GetWebServiceSessionInfo("1234").SessionId);

            // Logged in again: the ended session 1234 is live once more, with a new web-service session.
            ADOGateway.ExecuteNonQuery("insert into wsSession (sessionId, appSessionId) values (98765432105555, 1234); update appSession set sessionExpiration = localtimestamp + interval '1 hour'");
            // Ends admin 7's sessions by explicit id: the web-service row goes, and the one
            // appSession now has an expiration at or before now.
            Assert.True(c.ExpireAdminSession("7", "1234").Success);
            Assert.Equal("0", Scalar("select count(*) from wsSession"));
            Assert.Equal("1", Scalar("select count(*) from appSession where sessionExpiration <= localtimestamp"));

            // By cookie ("0"): the cookie session's web-service session goes too, whichever admin's sessions are expired.
            ADOGateway.ExecuteNonQuery("insert into wsSession (sessionId, appSessionId) values (98765432106666, 1234); update appSession set sessionExpiration = localtimestamp + interval '1 hour'");
            Assert.True(c.ExpireAdminSession("8", "0").Success);
            Assert.Equal("0", Scalar("select count(*) from wsSession"));
        }

        [Fact]
        public void UnknownSessionGivesFailureAnswers()
        {
            // For the unknown session 999, reads give null or a failure with 'SessionId[999]' in
            // the message. The theme call fails but still returns the default Id "1".
            Assert.Null(new AppSessionController().GetSessionInfo("999"));
            var expire = new AppSessionController().ExpireSession("999");
            Assert.False(expire.Success);
            Assert.Contains("SessionId[999]", expire.LogMessage);
            var list = new AdminController().GetAdminRunNowList("999");
            Assert.False(list.Success);
            Assert.Contains("SessionId[999]", list.LogMessage);
            Assert.False(new AdminController().GetAdminRunNowAgentList("999", "1").Success);
            var theme = new AdminController().GetAdminDefaultThemeId("999");
            Assert.False(theme.Success);
            Assert.Equal("1", theme.Id);
            // Setting rows per page for an unknown session returns null rather than a failed
            // result.
            Assert.Null(new AdminController().SetAdminRowsPerPage(20, "999"));
            Assert.False(new AgentProcedureController().GetAdminsRunNowScripts("999", 1).Success);
        }

        [Fact]
        public void ThemeSkinIsSetAndRead()
        {
            var c = new AdminController();
            // With no argument the theme is read for the cookie session, and it starts at the
            // default "1".
            Assert.Equal("1", c.GetAdminDefaultThemeId().Id);
            // Whether set by cookie or by id, the value read back follows the latest set.
            Assert.True(c.SetAdminThemeSkin(new GenericIdWithSession { Id = "3", SessionId = "0" }).Success);
            Assert.Equal("3", c.GetAdminDefaultThemeId().Id);
            Assert.True(c.SetAdminThemeSkin(new GenericIdWithSession { Id = "4", SessionId = "1234" }).Success);
            Assert.Equal("4", c.GetAdminDefaultThemeId("1234").Id);
        }

        [Fact]
        public void PageDefaultsAndRowsPerPage()
        {
            var c = new AdminController();
            // A web default is keyed by application, page and key name.
            var def = new AppAdminWebDefault { Application = "belnetia", Page = "agents", KeyName = "sort", KeyValue = "name" };
            Assert.True(c.SetAppAdminWebDefaultsByPage(def, "0").Success);
            Assert.Equal("name", c.GetAppAdminWebDefaultsByPage(def, "1234").AdminDefaults.Single().KeyValue);
            // By key name, the call returns the stored value itself as a string.
            Assert.Equal("name", c.GetAppAdminWebDefaultsByKeyName(def, "0"));
            // Rows per page is stored under application 'all', page 'global' and key
            // 'rowsperpage', and is read back as "25".
            Assert.True(c.SetAdminRowsPerPage(25, "0").Success);
            Assert.Equal("25", c.GetAppAdminWebDefaultsByKeyName(
                new AppAdminWebDefault { Application = "all", Page = "global", KeyName = "rowsperpage" }, "1234"));
        }

        [Fact]
        public void FavouritesAddedListedWithAgentStatusAndRemoved()
        {
            var c = new AdminController();
            // The JSON list names 12 twice, but it is stored once, so the two rows get
            // displayOrder 1 and 2. This call takes no session argument and uses the cookie.
            Assert.True(c.AddAdminRunScripts(new AdminRunNowIds { ids = "[12,40,12]" }).Success);
            Assert.Equal("1,2", Scalar("select string_agg(displayOrder::text, ',' order by displayOrder) from adminRunNow"));
            var list = c.GetAdminRunNowList("0");
            Assert.Equal(new[] { "Lock", "Reboot" }, list.Data.Select(d => d.Name));

            // A status and a next run for script 40 on agent 555. Script 12 has neither.
            ADOGateway.ExecuteNonQuery(@"insert into scriptStatus values (40, 555, '2024-01-02 03:04:05', 'Success', 'ann');
                insert into scriptAssignment (scriptId, agentGuid, execScriptTime) values (40, 555, '2030-01-01')");
            var status = c.GetAdminRunNowAgentList("1234", "555").Data;
            // The list follows displayOrder, so 12 comes first, and with no status its
            // LastExecTime is 0.
            Assert.Equal(0, status[0].LastExecTime);
            Assert.Equal("Success", status[1].LastExecStatus);
            // Stored times come back as seconds from 1970 read as UTC: 2024-01-02 03:04:05 is
            // 1704164645 and 2030-01-01 is 1893456000.
            Assert.Equal(1704164645, status[1].LastExecTime);
            Assert.Equal(1893456000, status[1].NextExecTime);

            // Removing 12 by cookie leaves 40 as the only favourite.
            Assert.True(c.RemoveAdminRunNowScript("0", 12).Success);
            Assert.Equal(40, c.GetAdminRunNowList("1234").Data.Single().ScriptId);
        }

        [Fact]
        public void RunNowScriptsOwnElsePartitionElseDefaultsWithPrompts()
        {
            var c = new AgentProcedureController();
            // A row with adminId 0 is a favourite for all of partition 1, and it is used because
            // ann has none of her own. A scriptThenElse row (26, 16) makes scripts 40 and 1405
            // report prompts.
            ADOGateway.ExecuteNonQuery(@"insert into adminRunNow (adminId, scriptId, displayOrder, partitionId) values (0, 40, 1, 1);
                insert into scriptThenElse (scriptId, teFunc, teFuncParam1) values (40, 26, 16), (1405, 26, 16)");
            var partition = c.GetAdminsRunNowScripts("0", 1).Data.Single();
            Assert.Equal("Reboot", partition.ScriptName);
            Assert.True(partition.ScriptHasPrompts);

            ADOGateway.ExecuteNonQuery("delete from adminRunNow");
            // With no favourites at all, a fixed list of five default ids comes back. 1405 has a
            // prompt row and a name, while 1402 has no scriptIdTab row, so its name is empty.
            var defaults = c.GetAdminsRunNowScripts("1234", 1).Data;
            Assert.Equal(new[] { 1405, 1402, 1435, 1413, 1437 }, defaults.Select(d => d.ScriptId));
            Assert.True(defaults[0].ScriptHasPrompts);
            Assert.Equal("", defaults[1].ScriptName);
            Assert.Equal(5, c.GetAdminsRunNowScripts("1234", 1).Total);
            // The defaults are written to adminRunNow, so five rows remain after the calls.
            Assert.Equal("5", Scalar("select count(*) from adminRunNow"));
        }
    }
}
