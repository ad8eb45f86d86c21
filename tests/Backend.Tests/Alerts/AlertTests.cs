/*
 * Runs the alert code end to end against the shared database. Each test starts from tables the
 * constructor empties and reseeds with one agent (101 in partition 1, display name pc1.grp) and
 * one default template for alert 6205. It then saves a partition profile, queues, consumes or
 * creates alerts, and checks the rows and the dispatched files that result. Dispatched alerts are
 * XML files read back from a temporary folder that belongs to this test instance: BELNETIA_ALERTS
 * points at it and Dispose deletes it. The "db" collection stops these tests from running in
 * parallel with other classes in that collection, since they all rewrite the same tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Belnetia.Pridavex.Alerts;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model.Domain;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Alerts
{
    /// <summary>Alert queueing, delivery and direct dispatch (003, 013), on the stand-in database; dispatched alerts land in BELNETIA_ALERTS.</summary>
    [Collection("db")]
    public class AlertTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder and
        /// never counts another test's sent files.
        /// </summary>
        readonly string _sent = Path.Combine(Path.GetTempPath(), "alerts-" + Guid.NewGuid().ToString("N"));

        public AlertTests()
        {
            // Set before anything is dispatched so that every alert a test sends lands in this
            // test's folder.
            Environment.SetEnvironmentVariable("BELNETIA_ALERTS", _sent);
            // The agent's displayName pc1.grp is what later comes back as the id template
            // parameter. The default subject and body of 6205 are what a profile detail equal to
            // the default is matched against.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.MonitorAlertProfile; delete from belnetia.MonitorAlertConfig; delete from belnetia.AlertJobQueue;
                delete from belnetia.LastAlerts; delete from belnetia.MonitorAlerts; delete from belnetia.DuplicatedMidEndPoints;
                delete from alertTemplateDefault; delete from alertTemplate; delete from machNameTab;
                insert into machNameTab (agentGuid, partitionId, displayName) values (101, 1, 'pc1.grp');
                insert into alertTemplateDefault (id, subject, body) values (6205, 'Uninstalled on <id>', 'At <ts>')");
        }

        public void Dispose()
        {
            // The folder only exists once something has been dispatched, so a test that sends
            // nothing leaves nothing to delete.
            if (Directory.Exists(_sent)) Directory.Delete(_sent, true);
        }

        /// <summary>
        /// Saves partition 1's profile, owned by admin 7, with alarm and email on and alerts 6201,
        /// 6204, 6205 and 6206 all switched on or all off. Alert 6203 is never set, so it reads
        /// back as disabled.
        /// </summary>
        static void SaveProfile(bool enabled)
        {
            var profile = new MonitorAlertProfile { OwnerId = 7, CreateAlarm = true, SendEmail = true, EmailAddresses = "ops@example.com" };
            foreach (var id in new[] { 6201, 6204, 6205, 6206 }) profile.SetAlertEnabled(id, enabled);
            new MonitorAlertRepo().UpsertMonitorAlertProfile(1, profile);
        }

        /// <summary>
        /// Sorting by file path gives a stable order, and a missing folder means nothing was sent.
        /// </summary>
        List<XElement> Sent() => Directory.Exists(_sent) ? Directory.GetFiles(_sent).OrderBy(f => f).Select(XElement.Load).ToList() : new List<XElement>();

        [Fact]
        public void ProfileIsSavedAndEditedPerAlert()
        {
            SaveProfile(true);
            var repo = new MonitorAlertRepo();
            repo.UpdateMonitorAlertProfileDetail(1, 7, new MonitorAlertProfileDetail(6205, 90, "Gone: <id>", "Line1\r\nLine2"));
            repo.UpdateMonitorAlertProfileDetail(1, 7, new MonitorAlertProfileDetail(6201, 0, "Install failed", "x"));
            var saved = repo.GetMonitorAlertProfile(1);
            Assert.True(saved.CreateAlarm && saved.SendEmail && saved.GetAlertEnabled(6205) && !saved.GetAlertEnabled(6203));
            Assert.Equal("ops@example.com", saved.EmailAddresses);
            Assert.Equal(90, saved.GetAlertRearmMinutes(6205));
            Assert.Equal("Gone: <id>", saved.AlertDetails[6205].EmailSubjectTemplate);
            // The body was saved with \r\n and reads back with only \n.
            Assert.Equal("Line1\nLine2", saved.AlertDetails[6205].EmailBodyTemplate);
            Assert.Equal("Install failed", saved.AlertDetails[6201].EmailSubjectTemplate);
            // The default template again drops the partition's own.
            repo.UpdateMonitorAlertProfileDetail(1, 7, new MonitorAlertProfileDetail(6205, 90, "Uninstalled on <id>", "At <ts>"));
            // With 6205 set back to exactly the default subject and body, only 6201's custom row
            // is left. A detail equal to the default removes the partition's row instead of
            // storing a copy.
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("select count(*) from alertTemplate"));
        }

        [Fact]
        public void AlertIsQueuedOnceAndNotWithinItsRearmWindow()
        {
            SaveProfile(true);
            var helper = new AlertHelper();
            // The parameter dictionary is stored on the queue row as JSON text.
            Assert.True(helper.TryQueueBelnetiaAlert(1, 6205, 101, new Dictionary<string, string> { ["wr-lt"] = "Trojan" }));
            Assert.Equal("{\"wr-lt\":\"Trojan\"}", ADOGateway.ExecuteScalarString("select TemplateParameters from belnetia.AlertJobQueue where AlertId = 6205 and AgentGuid = 101"));
            // Asking again for the same alert and agent returns false and adds no row; the count
            // below is still 2.
            Assert.False(helper.TryQueueBelnetiaAlert(1, 6205, 101));
            // As 006 queues a duplicate machine id alert, flagging the endpoint once it is queued.
            var duplicates = new DuplicateMidEndpointDataHelper();
            duplicates.Add(101, 1);
            Assert.True(duplicates.CreateAlertForDuplicateMid(101, 1));
            Assert.Equal(1, ADOGateway.ExecuteScalarInt("select CreatedAlert from belnetia.DuplicatedMidEndPoints where EndpointAgentGuid = 101"));
            // Two rows: the earlier 6205 row and the one CreateAlertForDuplicateMid queued.
            Assert.Equal(2, ADOGateway.ExecuteScalarInt("select count(*) from belnetia.AlertJobQueue"));
            // Sent 10 minutes ago, with a 60-minute rearm window.
            new MonitorAlertRepo().UpdateMonitorAlertProfileDetail(1, 7, new MonitorAlertProfileDetail(6204, 60, "s", "b"));
            new MonitorAlertRepo().UpsertLastAlert(1, 6204, 101, DateTime.UtcNow.AddMinutes(-10));
            // The last alert was 10 minutes ago and the rearm window is 60 minutes. Since 10 < 60,
            // 6204 is refused even though it is enabled and not queued.
            Assert.False(helper.TryQueueBelnetiaAlert(1, 6204, 101));
        }

        [Fact]
        public void AlertIsNotQueuedWhenItsProfileDisablesIt()
        {
            var helper = new AlertHelper();
            // No profile exists yet, so the alert is refused; after that, a profile with every
            // alert off refuses it too.
            Assert.False(helper.TryQueueBelnetiaAlert(1, 6205, 101));
            SaveProfile(false);
            Assert.False(helper.TryQueueBelnetiaAlert(1, 6205, 101));
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("select count(*) from belnetia.AlertJobQueue"));
        }

        [Fact]
        public void ConsumerSendsQueuedAlertsRecordsThemAndEmptiesTheQueue()
        {
            SaveProfile(true);
            Assert.True(new AlertHelper().TryQueueBelnetiaAlert(1, 6205, 101, new Dictionary<string, string> { ["wr-lt"] = "Trojan" }));
            // Queued with only an alert id and no partition or agent; it is dispatched with class
            // SystemAlert.
            Assert.True(new AlertHelper().TryQueueDefaultBelnetiaSystemAlert(6204));

            // Starts the consumer by its type name through Hermes.Runner and runs one Process pass
            // over the queue.
            Assert.True(Hermes.Runner.Create("belnetia.TelsaTia.BelnetiaAlertsConsumer", null).Process());

            var sent = Sent();
            Assert.Equal(2, sent.Count);
            var agent = sent.Single(s => (string)s.Attribute("class") == "AgentAlert").Descendants("AlertEx").Single();
            Assert.Equal("6205", (string)agent.Attribute("alertId"));
            Assert.Equal("101", (string)agent.Attribute("agentGuid"));
            Assert.Equal("true", (string)agent.Element("Alarm").Attribute("enabled"));
            Assert.Equal("ops@example.com", (string)agent.Element("Email").Attribute("addresses"));
            // ts holds the send time and is filtered out. id resolves to the agent's displayName,
            // and the queued wr-lt parameter passes through as given.
            Assert.Equal(new[] { "id=pc1.grp", "wr-lt=Trojan" }, agent.Elements("TemplateParameter")
                .Select(p => p.Attribute("name").Value + "=" + p.Attribute("value").Value).Where(p => !p.StartsWith("ts=")));
            Assert.Equal("6204", (string)sent.Single(s => (string)s.Attribute("class") == "SystemAlert").Descendants("AlertEx").Single().Attribute("alertId"));
            // The recorded subject is the unexpanded template, so the <id> placeholder is still in
            // it.
            Assert.Equal("Uninstalled on <id>|ops@example.com", ADOGateway.ExecuteScalarString(
                "select AlertSubject + '|' + EmailAddresses from belnetia.MonitorAlerts where AlertId = 6205 and AgentGuid = 101 and CreateAlarm = 1 and CreateEmail = 1"));
            Assert.Equal(2, ADOGateway.ExecuteScalarInt("select count(*) from belnetia.LastAlerts where AlertDateTime > dateadd(mi, -5, getutcdate())"));
            Assert.Equal(0, ADOGateway.ExecuteScalarInt("select count(*) from belnetia.AlertJobQueue"));
        }

        [Fact]
        public void CreateAlertDispatchesAtOnce()
        {
            SaveProfile(true);
            // CreateAlert dispatches straight away, with no queue row and no consumer run.
            new BelnetiaAlerts().CreateAlert(6201, 101, 1);
            var alert = Sent().Single();
            Assert.Equal("AgentAlert", (string)alert.Attribute("class"));
            // Skip(1) passes over the first attribute; the remaining ones, in order, are alert id,
            // agent guid and partition.
            Assert.Equal("6201|101|1", string.Join("|", alert.Descendants("AlertEx").Single().Attributes().Skip(1).Select(a => a.Value)));
            Assert.Contains(alert.Descendants("TemplateParameter"), p => (string)p.Attribute("value") == "pc1.grp");

            // A script configured while the profile's run-script flag is off is not run.
            ADOGateway.ExecuteNonQuery("update belnetia.MonitorAlertProfile set scriptId = 40, runScript = 0");
            new BelnetiaAlerts().CreateAlert(6201, 101, 1);
            // Two files now, one from each CreateAlert call, and neither has a Script element.
            Assert.Equal(2, Sent().Count);
            Assert.All(Sent(), a => Assert.Empty(a.Descendants("Script")));
        }
    }
}
