/*
 * Calls the agent list, picker and saved-filter controllers directly, as the site does, against
 * data the constructor rebuilds before each test. That data is two sessions (1234 for ann in scope
 * 3, 1235 for bob in scope 4), orgs acme and beta with three groups, four agents spread over them,
 * and three views. Results are compared by agent display names. One test builds an HttpContext
 * carrying a session cookie and paging query, to reach the overload that reads them from the
 * current request. It clears that context afterwards so that no later test sees a request.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    /// <summary>Agent lists, group/org/view pickers and the saved machine filter (004), as the site calls them.</summary>
    [Collection("db")]
    public class AgentListTests
    {
        // ann (session 1234) works in the master scope; bob (1235) in a scope that sees only group beta.root.
        public AgentListTests()
        {
            // Session 1234 carries machine filter db* and group acme.lab, the same values as ann's
            // adminmachfil row, which also asks for 25 rows per page. View 5 is ann's, with its
            // own machine filter web*. Views 6 and 7 are bob's, and only 7 is shared.
            ADOGateway.ExecuteNonQuery(@"delete from siteParams; delete from appSession; delete from wsSession; delete from adminIdTab;
                delete from administrators; delete from adminScope; delete from adminDefaults; delete from belnetia.appadminwebdefaults;
                delete from belnetia.rSession; delete from adminmachfil; delete from kasadmin.org; delete from machGroup; delete from scopeMachGroup;
                delete from machNameTab; delete from agentState; delete from userIpInfo; delete from viewDef;
                insert into siteParams (sessionPeriod) values (600);
                insert into adminScope (id, ref) values (3, 'Master'), (4, 'Helpdesk');
                insert into adminIdTab (adminId, adminName) values (7, 'ann'), (8, 'bob');
                insert into adminDefaults (adminName) values ('ann'), ('bob');
                insert into appSession (appSessionId, adminId, adminScopeFK, sessionExpiration, machineIdFil, groupIdFil)
                    values (1234, 7, 3, localtimestamp + interval '1 hour', 'db*', 'acme.lab'), (1235, 8, 4, localtimestamp + interval '1 hour', '', '');
                insert into adminmachfil (adminId, machineIdFil, groupIdFil, rowPerPage) values (7, 'db*', 'acme.lab', 25);
                insert into kasadmin.org (id, ref) values (10, 'acme'), (11, 'beta');
                insert into machGroup (machGroupGuid, groupName, orgFK) values (100, 'acme.root', 10), (101, 'acme.lab', 10), (200, 'beta.root', 11);
                insert into scopeMachGroup values (4, 200);
                insert into machNameTab (agentGuid, machName, groupName, machGroupGuid, displayName) values
                    (1001, 'web1', 'acme.root', 100, 'web1.acme.root'), (1002, 'db1', 'acme.lab', 101, 'db1.acme.lab'),
                    (1003, 'old', 'acme.root', 100, 'old.acme.root'), (2001, 'web2', 'beta.root', 200, 'web2.beta.root');
                insert into agentState (agentGuid, online, currentLogin) values (1001, 1, 'ann'), (1002, 0, ''), (1003, 199, ''), (2001, 2, 'bob');
                insert into userIpInfo (agentGuid, computerName, ipAddress, osType, macAddr) values
                    (1001, 'WEB1', '10.0.0.1', 'Win10', 'aa'), (1002, 'DB1', '10.0.0.2', 'Linux', 'bb'),
                    (1003, 'OLD', '10.0.0.3', 'WinXP', 'cc'), (2001, 'WEB2', '10.0.1.1', 'Win11', 'dd');
                insert into viewDef (viewId, adminId, viewName, useMachFil, overMachFil) values (5, 7, 'Web servers', 1, 'web*');
                insert into viewDef (viewId, adminId, viewName, shareAll) values (6, 8, 'Bob only', 0), (7, 8, 'Shared', 1)");
        }

        /// <summary>
        /// Casts each element to Agent, so it works on whichever collection property a result
        /// exposes (agents, data, Data or aaData).
        /// </summary>
        static string[] Names(System.Collections.IEnumerable agents) => agents.Cast<Agent>().Select(a => a.DisplayName).ToArray();

        [Fact]
        public void FilteredAgentsBySavedFilterGroupNameAndViewSortedAndPaged()
        {
            var c = new AgentController();
            // No saved filter yet: the console's stored filter (db*, group acme.lab) is taken and saved.
            var saved = c.GetSessionFilterAgents("1234", 3);
            Assert.True(saved.Success);
            Assert.Equal(new[] { "db1.acme.lab" }, Names(saved.agents));
            // draw is echoed back unchanged from the argument.
            Assert.Equal(3, saved.draw);

            // Only two of acme's three agents are listed: old.acme.root, in group acme.root, is
            // left out.
            Assert.Equal(new[] { "db1.acme.lab", "web1.acme.root" }, Names(c.GetFilteredAgents("1234", 0, "10").agents));
            // In ann's master scope the name filter web* matches machines in both orgs.
            Assert.Equal(new[] { "web1.acme.root", "web2.beta.root" }, Names(c.GetFilteredAgents("1234", name: "web*").agents));
            // Bob's scope sees only beta.root, and the plain text web still matches web2.
            Assert.Equal(new[] { "web2.beta.root" }, Names(c.GetFilteredAgents("1235", name: "web").agents));
            // Asking for view 5 lists the agents matching the view's web* filter, not the
            // session's db*.
            Assert.Equal(new[] { "web1.acme.root", "web2.beta.root" }, Names(c.GetFilteredAgents("1234", 5).agents));

            ADOGateway.ExecuteNonQuery("update belnetia.rSession set filterName = '', filterGroupId = 0");
            var page = c.GetSessionFilterAgents("1234", 1, 1, 10, 1, "DisplayName", "DESC");
            // Sorted by DisplayName descending, the three listed agents are web2, web1 and db1.
            // This page holds only web1, while recordsTotal still counts all three.
            Assert.Equal(new[] { "web1.acme.root" }, Names(page.data));
            Assert.Equal(3, page.recordsTotal);

            // Cookie session, paging from the request's draw/start/limit.
            var request = new HttpRequest("", "http://localhost/api/Agent/GetFilteredAgents", "draw=4&start=1&limit=1");
            request.Cookies.Add(new HttpCookie("sessionId", "1234"));
            // The controller reads the session id from the cookie and draw, start and limit from
            // the query string of this request.
            HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
            try
            {
                var fromRequest = c.GetFilteredAgents();
                Assert.Equal(4, fromRequest.draw);
                Assert.Equal(new[] { "web1.acme.root" }, Names(fromRequest.agents));
            }
            finally { HttpContext.Current = null; }
        }

        [Fact]
        public void AgentListPagedByGroupIdAndOne()
        {
            var c = new AgentController();
            var paged = c.GetAgentList("1234", "1", "0", "2", "", "online", "DESC");
            Assert.Equal(4, paged.Total);
            // Sorted by online descending, the values 199, 2, 1 and 0 order old, web2, web1 and
            // db1, so a page of two holds old and web2. Total counts all four agents, including
            // old.acme.root.
            Assert.Equal(new[] { "old.acme.root", "web2.beta.root" }, Names(paged.Data));
            // An admin of partition 2 gets that partition's agents.
            ADOGateway.ExecuteNonQuery(@"update appSession set partitionId = 2 where appSessionId = 1235;
                insert into machNameTab (agentGuid, machName, displayName, partitionId) values (3001, 'web3', 'web3.other.root', 2);
                insert into userIpInfo (agentGuid, computerName) values (3001, 'WEB3')");
            // Once session 1235 carries partition 2, its list holds only the agent inserted with
            // partitionId 2.
            Assert.Equal(new[] { "web3.other.root" }, Names(c.GetAgentList("1235").Data));

            JqueryDataTablePager Grid(string query)
            {
                // GetAgentListByGroupId takes no arguments and reads everything from the Request
                // query string, using the DataTables names sEcho, iDisplayStart, iDisplayLength,
                // iSortCol_0 and sSortDir_0.
                c.Request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/Agent/GetAgentListByGroupId?sessionId=1234&sEcho=2"
                    + "&iDisplayStart=0&iDisplayLength=10&sSearch=&iSortCol_0=0&sSortDir_0=desc&" + query);
                return c.GetAgentListByGroupId();
            }
            var group = Grid("id=100&type=group&viewId=0");
            Assert.Equal("Machine Group [ acme.root ]", group.GridTitle);
            Assert.Equal(new[] { "web1.acme.root", "old.acme.root" }, Names(group.aaData));
            Assert.Equal("2", group.sEcho);
            // Org 10 covers groups 100 and 101, which together hold three agents.
            Assert.Equal(3, Grid("id=10&type=org&viewId=0").iTotalRecords);
            var view = Grid("type=view&viewId=5");
            Assert.Equal("View [ Web servers ] ", view.GridTitle);
            // View 5 lists by its web* filter across both orgs.
            Assert.Equal(new[] { "web2.beta.root", "web1.acme.root" }, Names(view.aaData));

            var one = c.GetAgent("1234", "1002");
            Assert.True(one.Success, one.LogMessage);
            // groupId is the agent's machGroupGuid as text.
            Assert.Equal("101", one.agents[0].groupId);
            Assert.Equal("DB1", one.agents[0].ComputerName);
        }

        [Fact]
        public void PickersListWhatTheScopeMaySee()
        {
            // Bob's picker sees only web2. For ann, the first match's id is the agentGuid 1001 as
            // text.
            Assert.Equal(new[] { "web2.beta.root" }, new AgentController().GetAgentList("web", "1235").Select(p => p.text));
            Assert.Equal("1001", new AgentController().GetAgentList("web", "1234")[0].id);

            Assert.Equal(new[] { "acme.lab", "acme.root", "beta.root" }, new OrgGroupController().GetGroupNameList("1234").nameList.Select(g => g.name));
            // Bob gets his own view 6 and the shared view 7, but not ann's view 5.
            Assert.Equal(new[] { 6m, 7m }, new OrgGroupController().GetViewNameList("1235").nameList.Select(v => v.id));

            var vsa = new PridavexVsaController();
            // Ann sees bob's shared view beside her own, but not his unshared "Bob only".
            Assert.Equal(new[] { "Shared", "Web servers" }, ((Select2PickerResult)vsa.GetAdminViewList("1234")).NameList.Select(v => v.text));
            var bobGroups = ((Select2PickerWithTypeResult)vsa.GetAdminGroupList("1235")).NameList;
            // Each entry is id, name and type, with o for an org and g for a group. Bob's scope
            // yields org beta (11) and group beta.root (200).
            Assert.Equal(new[] { "11 beta o", "200 beta.root g" }, bobGroups.Select(g => $"{g.id} {g.text} {g.type}"));
            // The search text lab narrows ann's list to a single entry.
            Assert.Single(((Select2PickerWithTypeResult)vsa.GetAdminGroupList("1234", "lab")).NameList);
        }

        [Fact]
        public void SavedMachineFilterIsSetReadBackAndSized()
        {
            var c = new RSessionController();
            var initial = c.SetInitialBelnetiaAdminMachFilter(1234).Result;
            Assert.Equal("db*", initial.FilterName);
            Assert.Equal("101", initial.FilterGroupId);
            // With no rSession row yet, the session's db* filter is copied and group acme.lab is
            // resolved to its guid 101. Rows per page comes back as 10, not adminmachfil's 25.
            Assert.Equal(10, initial.RowsPerPage);

            var set = c.SetRSession(new RSession { SessionId = 1234, FilterName = "x", FilterGroupId = "10", FilterViewId = 5 });
            Assert.True(set.Success);
            Assert.Equal("web*", set.Result.FilterName);
            // Passing view 5 makes the stored name web*, taken from the view rather than the x
            // passed in. Group id 10 is written to appSession as the org name acme.
            Assert.Equal("acme", ADOGateway.ExecuteScalarString("select groupIdFil from appSession where appSessionId = 1234"));

            Assert.True(c.SetRSessionPageSize(new RSession { SessionId = 1234, RowsPerPage = 50 }).Success);
            ADOGateway.ExecuteNonQuery("update adminmachfil set machineIdFil = 'other', rowPerPage = 5");
            var read = c.GetRSession(1234).Result;
            Assert.Equal("web*", read.FilterName);
            Assert.Equal("10", read.FilterGroupId);
            Assert.Equal(5m, read.FilterViewId);
            Assert.Equal(1, read.UseMachFil);
            // adminmachfil was changed just before the read, yet the name stays web* and the page
            // size stays the 50 set above, so the read comes from the saved session.
            Assert.Equal(50, read.RowsPerPage);
        }

        [Fact]
        public void UnknownSessionIsRefused()
        {
            // An unknown session is answered in a different way by each entry point: a user
            // message, a failed result naming the id in its log message, or null from
            // GetGroupNameList.
            Assert.Equal("GetAgent: Invalid session", new AgentController().GetAgent("999", "1001").UserMessage);
            var list = new AgentController().GetSessionFilterAgents("999", 1);
            Assert.False(list.Success);
            Assert.Contains("SessionId[999]", list.LogMessage);
            Assert.Contains("SessionId[999]", new AgentController().GetAgentList("999").LogMessage);
            Assert.Equal("session expired", new RSessionController().GetRSession(999).UserMessage);
            Assert.Null(new OrgGroupController().GetGroupNameList("999"));
        }
    }
}
