/*
 * Tests the agent procedure endpoints of AgentController, AgentProcedureController and
 * AdminController on a small script catalogue. The constructor gives session 1234 to admin ann in
 * group 2 and partition 1. It puts scripts 10 and 11 under Public.System, 12 in ann's own
 * myProcedures folder, and 13 in a Shared folder that is not shared with her. The tests first
 * check what ann may see, both by session id and in cookie mode, where "0" is passed and
 * WithCookie supplies the session. They then queue runs and schedules, and last read the history
 * and log rows seeded into scriptLog.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Api.Models;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    /// <summary>Agent procedures (004): catalogue, run and schedule on an agent, its history, log and pending list.</summary>
    [Collection("db")]
    public class AgentProcedureTests
    {
        /// <summary>
        /// A twenty-four digit agent id, interpolated unquoted into SQL. It is passed as a string,
        /// or parsed to decimal for the calls that take a number.
        /// </summary>
        const string Agent = "111222333444555666777888";

        public AgentProcedureTests()
        {
            // Tree nodes of type 15101 point at a script through treeNodeObjectFK. Folder nodes of
            // type 1 carry a ref, and myProcedures carries ownerId 7, ann's admin id.
            ADOGateway.ExecuteNonQuery(@"delete from appSession; delete from adminIdTab; delete from adminScope; delete from adminGroupFunction;
                delete from scriptIdTab; delete from scriptIf; delete from tree.treeNode; delete from scriptAssignment; delete from scriptStatus; delete from scriptLog;
                insert into adminScope (id, ref) values (3, 'Master');
                insert into adminIdTab (adminId, adminName) values (7, 'ann');
                insert into appSession (appSessionId, adminId, partitionId, adminGroupId, adminScopeFK, sessionExpiration) values (1234, 7, 1, 2, 3, localtimestamp + interval '1 hour');
                insert into adminGroupFunction values (2, 8009), (2, 8010);
                insert into scriptIdTab values (10, 'Reboot'), (11, 'Flush DNS'), (12, 'Mine'), (13, 'Not shared with me');
                insert into scriptIf (scriptId, scriptDescription) values (10, 'Restarts'), (11, 'Flushes');
                insert into tree.treeNode (id, parentId, ref, treePresFK, treeNodeTypeFK, treeNodeObjectFK, searchTypeFK, ownerId) values
                  (1, null, 'Public', 3, 1, null, 2, null), (2, 1, 'System', 3, 1, null, null, null), (3, 2, null, 3, 15101, 10, null, null),
                  (4, 2, null, 3, 15101, 11, null, null), (5, null, 'myProcedures', 3, 1, null, 1, 7), (6, 5, null, 3, 15101, 12, null, null),
                  (7, null, 'Shared', 3, 1, null, 3, null), (8, 7, null, 3, 15101, 13, null, null)");
        }

        // Cookie mode: the session comes from the request's cookie. The context is current only for the call: configuration
        // read, or a cookie made, while one is set switches this process to web.config.
        static T WithCookie<T>(Func<T> action)
        {
            // A bare request carrying the sessionId cookie with value 1234, for cookie mode to
            // read.
            var request = new HttpRequest("", "http://localhost/", "");
            request.Cookies.Add(new HttpCookie("sessionId", "1234"));
            HttpContext.Current = new HttpContext(request, new HttpResponse(new StringWriter()));
            // The finally clears the context even if the call throws, so later tests do not run in
            // cookie mode.
            try { return action(); } finally { HttpContext.Current = null; }
        }

        [Fact]
        public void CatalogueListsTheScriptsTheGroupMaySee()
        {
            // The search text 'flush' matches only Flush DNS, and FullPath joins the folders above
            // the script with dots.
            var found = new AdminController().GetAdminsAvailableScripts("1234", "flush");
            Assert.Equal("Flush DNS", found.Data.Single().ItemName);
            Assert.Equal("Public.System", found.Data[0].FullPath);
            Assert.Equal(0, new AdminController().GetAdminsAvailableScripts("1234", "no such").Total);

            // Cookie mode ("0"): the session from the cookie, not "0", selects the admin.
            var agents = new AgentController();
            // Total is 3: ann sees 10, 11 and 12 but not 13, which sits in the Shared folder.
            Assert.Equal(3, agents.GetAgentProcedureList("1234").Total);
            var list = WithCookie(() => agents.GetAgentProcedureList("0"));
            Assert.Equal(new[] { 10, 11, 12 }, list.Data.Select(x => x.Id).OrderBy(x => x));

            // In the tree, a script node's id is its script id and a folder's id is its name. The
            // expected parent of the root folder is "2".
            var tree = WithCookie(() => agents.GetAgentProcedureTree("0")).Data;
            Assert.Equal("System", tree.Single(x => x.id == "10").parent);
            Assert.Equal("Public", tree.Single(x => x.id == "System").parent);
            Assert.Equal("2", tree.Single(x => x.id == "Public").parent);

            // Lower-case 'system' still finds the System folder and its two scripts.
            Assert.Equal(2, new AgentProcedureController().GetAgentProcedureListByFolder("1234", "system").Total);
            // A last status for script 10 and a 2030 assignment for 11. The status list turns
            // these into LastExecStatus and a positive NextExecTime.
            ADOGateway.ExecuteNonQuery($@"insert into scriptStatus values (10, {Agent}, '2024-05-01 10:00', 'Success', 'ann');
                insert into scriptAssignment values (11, {Agent}, '2030-01-01', 1, 0, 0, 0, 0, 'ann')");
            var status = new AgentProcedureController().GetAgentProcedureListByFolderStatus("1234", "System", Agent).Data;
            Assert.Equal("Success", status.Single(x => x.ScriptId == 10).LastExecStatus);
            Assert.True(status.Single(x => x.ScriptId == 11).NextExecTime > 0);
        }

        [Fact]
        public void RunAndScheduleQueueOnceAndShowAsPending()
        {
            var c = new AgentProcedureController();
            // An empty LogMessage means the run was queued. Queuing the same script again gives
            // 'Script already scheduled'.
            Assert.Equal("", c.RunAgentProcedureNow("1234", 10, Agent).LogMessage);
            Assert.Equal("Script already scheduled", c.RunAgentProcedureNow("1234", 10, Agent).LogMessage);
            Assert.Equal("", c.ScheduleAgentProcedure("1234", 11, Agent, new DateTime(2030, 1, 1)).LogMessage);
            Assert.Contains("already", c.ScheduleAgentProcedure("1234", 11, Agent, new DateTime(2030, 1, 1)).LogMessage);
            // The high-priority calls succeed even for 13, which ann does not see in the
            // catalogue. All four requests land in scriptAssignment under ann.
            Assert.True(c.ExecuteHighProirityAgentProcedureNow("1234", 12, Agent).Success);
            Assert.True(c.SceduleHighProirityAgentProcedure("1234", 13, Agent, new DateTime(2031, 1, 1)).Success);
            Assert.Equal(4, ADOGateway.ExecuteScalarInt("select count(*) from scriptAssignment where actionAdmin = 'ann'"));

            // This call takes the agent id as a decimal. The run-now entry shows 'Run Now' as its
            // interval.
            var pending = new AgentController().GetAgentPendingProcedures("1234", decimal.Parse(Agent));
            Assert.Equal(new[] { 10, 11, 12, 13 }, pending.Data.Select(x => x.ScriptId).OrderBy(x => x));
            Assert.Equal("Run Now", pending.Data.Single(x => x.ScriptId == 10).RecurringInterval);

            // Total counts every match, 4, whatever page is asked for.
            var page = c.GetPendingProceduresData(new AgentLogSearch { AgentGuid = Agent, Search = "", Page = 2, PageSize = 3 }, "1234");
            Assert.Equal(4, page.Total);
            var dns = c.GetPendingProceduresData(new AgentLogSearch { AgentGuid = Agent, Search = "dns", Page = 1, PageSize = 3 }, "1234");
            Assert.Equal("Flush DNS", dns.Data.Single().Name);
        }

        [Fact]
        public void HistoryLogAndLastRunOfOneAgent()
        {
            ADOGateway.ExecuteNonQuery($@"insert into scriptLog values ({Agent}, 10, 'Reboot', '2024-05-01 10:00', 'Step 1 done', 'ann'),
                ({Agent}, 10, 'Reboot', '2024-05-01 10:01', 'Script Summary: Success THEN', 'ann'),
                ({Agent}, 11, 'Flush DNS', '2024-05-02 09:00', 'Script Summary: Failed ELSE', 'bob')");
            var guid = decimal.Parse(Agent);
            var a = new AgentController();
            Assert.Equal(2, a.GetAgentProcedureHistory("1234", guid, 10).Total);
            // Only one entry is expected: the newest, the 2024-05-02 Flush DNS row.
            Assert.Equal("Flush DNS", a.GetAgentProcedureLog("1234", guid, 1).Data.Single().Name);
            // The last log of script 10 is its 10:01 summary row, not the step row.
            Assert.Equal("Script Summary: Success THEN", a.GetLastAgentProcedureLog("1234", guid, 10).Data.Single().Description);

            var c = new AgentProcedureController();
            var search = new AgentLogSearch { AgentGuid = Agent, StartTime = DateTime.Now, Search = "reboot", Page = 1, PageSize = 10 };
            // History keeps the summary row, drops the 'Script Summary: ' prefix from the status,
            // and takes the description from scriptIf.
            var history = c.GetProcedureHistoryData(search, "1234");
            Assert.Equal("Success THEN", history.Data.Single().Status);
            Assert.Equal("Restarts", history.Data[0].Description);
            search.Search = "";
            search.Page = 2;
            search.PageSize = 2;
            // The log lists all three rows newest first, so page 2 of size 2 holds only the oldest
            // one, 'Step 1 done'.
            var log = c.GetProcedureLogData(search, "1234");
            Assert.Equal(3, log.Total);
            Assert.Equal("Step 1 done", log.Data.Single().Status);
            search.Search = "no such";
            Assert.Equal(0, c.GetProcedureLogData(search, "1234").Total);
        }
    }
}
