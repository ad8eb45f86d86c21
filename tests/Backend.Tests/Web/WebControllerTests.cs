/*
 * Tests for the portal, smart action, report, support and home controllers over a seed of three
 * organisations (one of them in partition 2), three machine groups, two machines and their client
 * rows. The constructor installs an HttpContext whose request carries the session cookie and a
 * query string, so calls given "0" as the session resolve through the cookie. Each test then
 * checks what lands in the database or what comes back in the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Web.Controllers;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Web
{
    /// <summary>The site's 009 jobs: portal site keys, exclusion rules, plug-in info, notifications, quick view, reports,
    /// support diagnostics and the home page; the admin's session by id or by the sessionId cookie ("0").</summary>
    [Collection("db")]
    public class WebControllerTests : IDisposable
    {
        public WebControllerTests()
        {
            // Machine 500 is online in group 101 of organisation 10 and has an IP record, while
            // machine 501 sits in organisation 11.
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from kasadmin.org; delete from machGroup; delete from machNameTab; delete from agentState;
                delete from userIpInfo; delete from scriptAssignment; delete from belnetia.portalinfo; delete from belnetia.exclusionrules;
                delete from viewdef; delete from belnetia.clients; delete from belnetia.threathistory; delete from belnetia.notifications;
                delete from belnetia.wrtempdata; delete from belnetia.portalapisettings;
                insert into kasadmin.org (id, ref, partitionId) values (10, 'Acme', 1), (11, 'Beta', 1), (12, 'Other', 2);
                insert into machGroup (machGroupGuid, groupName, parentGroupGuid, orgFK, partitionId) values
                    (100, 'acme.root', null, 10, 1), (101, 'acme.root.sub', 100, 10, 1), (110, 'beta.root', null, 11, 1);
                insert into machNameTab (agentGuid, machName, displayName, groupName, machGroupGuid, partitionId) values
                    (500, 'pc1', 'pc1.acme.root.sub', 'acme.root.sub', 101, 1), (501, 'pc2', 'pc2.beta.root', 'beta.root', 110, 1);
                insert into agentState (agentGuid, online) values (500, 1);
                insert into userIpInfo (agentGuid, computerName, ipAddress) values (500, 'PC1', '10.0.0.5');
                insert into belnetia.clients (id, partitionId, statusId) values (500, 1, 2), (501, 1, 1)");
            // With a context set, Mono reads config sections through the web host, which needs the app's paths.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppContext.BaseDirectory);
            // draw=3 here is what the portal list test expects back as page.draw.
            var request = new HttpRequest("", "http://localhost/", "draw=3&start=0&limit=1");
            request.Cookies.Add(new HttpCookie("sessionId", "1234"));
            HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
        }

        public void Dispose() { HttpContext.Current = null; }

        static string Scalar(string sql) { return ADOGateway.ExecuteScalarString(sql); }

        [Fact]
        public void PortalKeyOf20CharactersIsStoredInGroupsOthersAsTrimmed()
        {
            var c = new PortalController();
            // A 20-character key without dashes is split into groups of four joined by dashes, and
            // the surrounding spaces are dropped.
            Assert.True(c.Edit(new OrgPortalDto { orgId = "10", orgName = "Acme", PortalId = " ABCD1234EFGH5678IJKL ", installType = 0 }).Success);
            // A key of any other length is only trimmed.
            Assert.True(c.Edit(new OrgPortalDto { orgId = "11", orgName = "Beta", PortalId = " ABCD-1234 ", installType = 0 }).Success);
            Assert.Equal("ABCD-1234-EFGH-5678-IJKL", Scalar("select portalKey from belnetia.portalinfo where orgId = 10"));
            Assert.Equal("ABCD-1234", Scalar("select portalKey from belnetia.portalinfo where orgId = 11"));
        }

        [Fact]
        public void PortalListIsPagedAndConfigRemoved()
        {
            var c = new PortalController();
            c.Edit(new OrgPortalDto { orgId = "11", orgName = "Beta", PortalId = "K", installType = 0 });
            // recordsTotal of 2 matches the two organisations of partition 1, and the one row is
            // Beta with its key.
            var page = c.Get("0", 1, limit: 5, sortingDir: "DESC");
            Assert.Equal(3, page.draw);
            Assert.Equal(2, page.recordsTotal);
            Assert.Equal("Beta", page.data.Single().Name);
            Assert.Equal("K", page.data.Single().PortalKey);
            // Removing organisation 11's configuration leaves no portal rows.
            Assert.True(c.RemovePortalConfig("1234", 0, 11).Success);
            Assert.Equal("0", Scalar("select count(*) from belnetia.portalinfo"));
        }

        [Fact]
        public void ExclusionRuleCreatedListedUpdatedAndDeleted()
        {
            ADOGateway.ExecuteNonQuery("insert into viewdef (viewId, viewName) values (4, 'Servers')");
            var c = new PortalController();
            // The rule refers to view 4, whose name the list joins in as ViewName.
            Assert.True(c.SetExclusionRule(new ExclusionRuleDto { Name = "No servers", Description = "d", ViewId = 4, isActive = true }).Success);
            var rule = c.GetExclusionsList("1234", 1).data.Single();
            Assert.Equal("Servers", rule.ViewName);
            // 7 is the admin id the session resolves to, stored here as the last modifier.
            Assert.Equal(7, rule.ModifyUserId);
            // The update leaves isActive unset, so the rule ends up inactive.
            Assert.True(c.SetExclusionRule(new ExclusionRuleDto { Id = rule.Id, Name = "Renamed", ViewId = 4 }).Success);
            var one = c.GetExclusionRule("0", rule.Id.ToString());
            Assert.Equal("Renamed", one.Name);
            Assert.False(one.IsActive);
            Assert.True(c.DeleteExclusionRule(new GenericIdWithSession { Id = rule.Id.ToString(), SessionId = "1234" }).Success);
            Assert.Equal("0", Scalar("select count(*) from belnetia.exclusionrules"));
        }

        [Fact]
        public void PluginInfoAndNotifications()
        {
            var info = new PortalController().GetTelsaTiaInfo("1234");
            Assert.True(info.Success, info.LogMessage);
            // One of the two client rows is counted. ApiEnabled is false because the API settings
            // table was emptied.
            Assert.Equal(1, info.ClientCount);
            Assert.False(info.ApiEnabled);
            ADOGateway.ExecuteNonQuery(@"insert into belnetia.notifications (keyName, keyValue, expireDate, message) values
                ('n1', 'v', now() + interval '1 day', 'Upgrade'), ('n2', 'v', now() - interval '1 day', 'Old')");
            // Only the notification whose expireDate is still ahead is returned.
            Assert.Equal("Upgrade", new PortalController().GetCustomerNotifications("0").Messages.Single().Message);
        }

        [Fact]
        public void MachineQuickView()
        {
            ADOGateway.ExecuteNonQuery(@"delete from auditRsltSmbios; delete from auditRsltCpu;
                insert into auditRsltSmbios (agentGuid, procManuf, procVersion) values (500, 'AMD', 'AMD Ryzen 7 5800X');
                insert into auditRsltCpu (agentGuid, cpuDesc, resultGroup, locked) values (500, 'x64 Family 25', 1, 0)");
            var r = new SmartActionController().GetMachineInfo("1234", 500);
            // The computer name comes from userIpInfo (PC1) rather than machName (pc1), and the
            // CPU type comes from the SMBIOS procVersion rather than the CPU description.
            Assert.Equal("PC1", r.Data.Single(d => d.Label == "Computer Name").Value);
            Assert.Equal("pc1.acme.root.sub", r.Data.Single(d => d.Key == "req_displayName").Value);
            Assert.Equal("AMD Ryzen 7 5800X", r.Data.Single(d => d.Label == "CPU Type").Value);
        }

        [Fact]
        public void MachineQuickViewOfTheAdminsSavedLayoutSkipsIdsWithoutAColumn()
        {
            // Of the four saved ids only two give entries, and the other two are skipped without
            // an error.
            ADOGateway.ExecuteNonQuery("insert into adminHomeDefaults (adminId, agentDashCol) values (7, '3,19,3001,6')");
            var r = new SmartActionController().GetMachineInfo("1234", 500);
            // Deleted before asserting so that a failure does not leave the layout behind for
            // other tests.
            ADOGateway.ExecuteNonQuery("delete from adminHomeDefaults");
            // Entries whose key begins with req_ are excluded so that only the layout's entries
            // are compared.
            Assert.Equal("Computer Name:PC1 IP Address:10.0.0.5", string.Join(" ", r.Data.Where(d => !d.Key.StartsWith("req_")).Select(d => d.Label + ":" + d.Value)));
        }

        [Fact]
        public void ThreatCountsAndLogOfAnOrganisation()
        {
            // Client 500 is in organisation 10 and client 501 in organisation 11. The fourth row
            // of client 500 is later than the others.
            ADOGateway.ExecuteNonQuery(@"insert into belnetia.threathistory (id, clientId, eventTime, fileName, infection) values
                (gen_random_uuid(), 500, '2026-03-02 10:00', 'a.exe', 'Trojan'), (gen_random_uuid(), 500, '2026-03-03 10:00', 'b.exe', 'Trojan'),
                (gen_random_uuid(), 500, '2026-03-04 10:00', 'c.exe', 'Worm'), (gen_random_uuid(), 500, '2026-05-01 10:00', 'd.exe', 'Worm'),
                (gen_random_uuid(), 501, '2026-03-03 10:00', 'e.exe', 'Trojan')");
            // GroupId 10 picks organisation 10, and the time window holds the first three rows of
            // client 500 but not its fourth.
            var range = new ExecReportParams { SessionId = "0", StartDate = 1772323200, EndDate = 1775001600, GroupId = "10" };
            var counts = new ReportController().GetThreatFileCounts(range);
            // Client 501's Trojan is outside organisation 10, so Trojan counts 2 and Worm counts
            // 1.
            Assert.Equal("Trojan:2 Worm:1", string.Join(" ", counts.Data.Select(d => d.FileType + ":" + d.Count)));
            var log = new ReportController().GetMachineThreatLog(range);
            // The log lists file names newest first and covers a single machine.
            Assert.Equal("c.exe b.exe a.exe", string.Join(" ", log.Data.Select(d => d.FileName)));
            Assert.Equal(1, log.TotalMachines);
        }

        [Fact]
        public void SupportDiagnosticsStoredAndQueued()
        {
            var r = new CustomerSupportDiagnosticsController().CollectLogs(new SupportLogsClient { SessionId = "0", ClientId = "500", EmailAddress = "a@b.c" });
            Assert.True(r.Success, r.LogMessage);
            // The client id and email are stored under the supportLogs name.
            Assert.Equal("500 a@b.c", Scalar("select tempValue || ' ' || tempValue2 from belnetia.wrtempdata where tempName = 'supportLogs'"));
            // A script assignment for machine 500 is what queues the log collection.
            Assert.Equal("1601600162", Scalar("select scriptId from scriptAssignment where agentGuid = 500"));
        }

        [Fact]
        public void SupportDiagnosticsRefused()
        {
            var c = new CustomerSupportDiagnosticsController();
            // An empty email or an empty client id is refused as invalid arguments, and an unknown
            // session is refused as well.
            Assert.Equal("Invalid Arguments!", c.CollectLogs(new SupportLogsClient { SessionId = "1234", ClientId = "500", EmailAddress = "" }).LogMessage);
            Assert.Equal("Invalid Arguments!", c.CollectLogs(new SupportLogsClient { SessionId = "1234", ClientId = "", EmailAddress = "a@b.c" }).LogMessage);
            Assert.Contains("Invalid Session", c.CollectLogs(new SupportLogsClient { SessionId = "999", ClientId = "500", EmailAddress = "a@b.c" }).LogMessage);
            // None of the refused requests assigns a script.
            Assert.Equal("0", Scalar("select count(*) from scriptAssignment"));
        }

        [Fact]
        public void HomePageView()
        {
            Assert.IsType<System.Web.Mvc.ViewResult>(new HomeController().Index());
        }
    }
}
