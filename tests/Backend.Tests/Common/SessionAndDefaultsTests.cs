/*
 * Exercises session lookup, session expiry, agent group lookup, agent procedure deletion and
 * per-page admin defaults against the database shared by the db collection. The constructor runs
 * before each test. It empties the web defaults table and seeds admin 'ann' with offset -60 and
 * language 2. It also adds a web service session 98765432101234 mapped to application session
 * 1234, which the session tests read back through KSessionHelper. Because xUnit runs the members
 * of one collection one after another, these deletes and inserts do not race with the other db
 * test classes.
 */
using System.Web;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Utlity.Helpers;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Common
{
    /// <summary>The library calls every web job rests on (001, 005), on the stand-in database.</summary>
    [Collection("db")]
    public class SessionAndDefaultsTests
    {
        public SessionAndDefaultsTests()
        {
            // The web defaults table is emptied on every run so the upsert test counts only its
            // own rows; ann's offset and language here are the values the first test expects back
            // from the session.
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from belnetia.appadminwebdefaults;
                insert into adminDefaults (adminName, tzClientMinOffset, langId) values ('ann', -60, 2);
                insert into wsSession (sessionId, appSessionId) values (98765432101234, 1234)");
        }

        [Fact]
        public void SessionFromIdCookieAndWebServiceIdIsExtended()
        {
            var helper = new KSessionHelper();
            // The plain application session id resolves straight to ann's session info.
            var info = helper.GetSessionInfo("1234");
            Assert.Equal("ann", info.AdminName);
            Assert.Equal(7, info.AdminId);
            Assert.Equal("Master", info.ScopeName);
            Assert.True(info.IsMasterAdmin);
            Assert.Equal(-60, info.TimeZoneOffset);
            Assert.Equal(2, info.LangId);
            Assert.Equal(1, info.ThemeId);
            // A live session passes validation, and the query below checks that an expiration was
            // stamped on ann's administrator row.
            Assert.True(helper.ValidateSessionInfo(info).Success);
            Assert.NotNull(ADOGateway.ExecuteScalarString("select sessionExpiration from administrators where adminName = 'ann'"));

            // A cookie named sessionId and the long web service id both lead to application
            // session 1234, because the wsSession row seeded in the constructor maps
            // 98765432101234 to it.
            var cookies = new HttpCookieCollection { new HttpCookie("sessionId", "1234") };
            Assert.Equal("1234", helper.GetSessionInfo(cookies).SessionId);
            Assert.Equal("1234", helper.GetSessionInfo("98765432101234").SessionId);
        }

        [Fact]
        public void UnknownSessionOrMissingCookieGivesMinusOne()
        {
            var helper = new KSessionHelper();
            // An id with no session comes back as SessionId "-1" with an authentication failure
            // text naming the id, and that result fails validation.
            var unknown = helper.GetSessionInfo("999");
            Assert.Equal("-1", unknown.SessionId);
            Assert.Contains("Authentication failure SessionId[999]", unknown.SessionInfo);
            Assert.False(helper.ValidateSessionInfo(unknown).Success);
            // A cookie collection without a sessionId cookie also yields -1.
            Assert.Equal("-1", helper.GetSessionInfo(new HttpCookieCollection()).SessionId);
        }

        [Fact]
        public void SessionEndedByLogoutIsRefused()
        {
            var helper = new KSessionHelper();
            // Expiring through the web service id ends application session 1234 itself: the plain
            // id is refused afterwards, and so is a new web service id pointing at the same
            // application session.
            Assert.True(helper.ExpireSession("98765432101234").Success);
            Assert.Equal("-1", helper.GetSessionInfo("1234").SessionId);
            ADOGateway.ExecuteNonQuery("insert into wsSession (sessionId, appSessionId) values (98765432105555, 1234)");
            Assert.Equal("-1", helper.GetSessionInfo("98765432105555").SessionId);
        }

        [Fact]
        public void MachineGroupOfAgentOrZero()
        {
            ADOGateway.ExecuteNonQuery("delete from machNameTab; insert into machNameTab (agentGuid, machGroupGuid) values (111222333444555666777888, 42)");
            // A known agent returns its group number; an unknown agent returns 0 rather than
            // failing.
            Assert.Equal(42m, new AgentHelper().GetMachGroupGuid(111222333444555666777888m));
            Assert.Equal(0m, new AgentHelper().GetMachGroupGuid(5m));
        }

        [Fact]
        public void DeleteProcedureByNameRemovesBranchesAndConditions()
        {
            // Procedure 5 has one If row and two ThenElse rows, procedure 6 one of each, so after
            // deleting 5 only 6's single row should remain in each table.
            ADOGateway.ExecuteNonQuery(@"delete from scriptIdTab; delete from scriptIf; delete from scriptThenElse;
                insert into scriptIdTab (scriptId, scriptName) values (5, 'Install Belnetia'), (6, 'Other');
                insert into scriptIf (scriptId) values (5), (6); insert into scriptThenElse (scriptId) values (5), (5), (6)");
            // The name is matched regardless of case, and the second call with an unknown name
            // leaves the tables unchanged.
            new AgentProcedureHelper().DeleteAgentProcedureIfExists("install belnetia");
            new AgentProcedureHelper().DeleteAgentProcedureIfExists("no such procedure");
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("select count(*) from scriptIdTab"));
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("select count(*) from scriptIf"));
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("select count(*) from scriptThenElse"));
        }

        [Fact]
        public void PageDefaultsAreUpsertedAndReadBack()
        {
            var admin = new AdminHelper();
            var user = new KSessionHelper().GetSessionInfo("1234");
            var def = new AppAdminWebDefault { Application = "belnetia", Page = "agents", KeyName = "sort", KeyValue = "name" };
            { var r = admin.SetAppAdminWebDefaultsByPage(user, def); Assert.True(r.Success, r.LogMessage); }
            // Writing the same application, page and key a second time must update the existing
            // row, so the page read below holds a single default carrying the second value.
            def.KeyValue = "status";
            { var r = admin.SetAppAdminWebDefaultsByPage(user, def); Assert.True(r.Success, r.LogMessage); }
            var page = admin.GetAppAdminWebDefaultsByPage(user, def);
            Assert.Single(page.AdminDefaults);
            Assert.Equal("status", page.AdminDefaults[0].KeyValue);
            Assert.Equal("status", admin.GetAppAdminWebDefaultsByKeyName(user, def));

            { var r = admin.SetAdminRowsPerPage(user, "belnetia", 50); Assert.True(r.Success, r.LogMessage); }
            // Rows per page is stored as a default on page global under key rowsperpage and read
            // back as the string 50; a key that was never set comes back null.
            Assert.Equal("50", admin.GetAppAdminWebDefaultsByKeyName(user,
                new AppAdminWebDefault { Application = "belnetia", Page = "global", KeyName = "rowsperpage" }));
            Assert.Null(admin.GetAppAdminWebDefaultsByKeyName(user,
                new AppAdminWebDefault { Application = "belnetia", Page = "global", KeyName = "none" }));
        }
    }
}
