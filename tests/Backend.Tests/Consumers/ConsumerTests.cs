/*
 * Runs message consumers by name through Hermes.Runner and checks their effect on the database,
 * each test first seeding every table the consumer reads. The auto-install test asserts which
 * agents become clients and which install scripts get scheduled; the second test only checks that
 * a consumer given an empty rows element reports success.
 */
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Consumers
{
    /// <summary>Message consumers (013) started as the host's engine starts them, through the runner's stand-in.</summary>
    [Collection("db")]
    public class ConsumerTests
    {
        [Fact]
        public void AutoInstallQueuesTheInstallCheckForAgentsOfOptedInPortalsNotYetClients()
        {
            // 106 has no OS info yet, so the data layer's bulk install stops at it; that must not hold up the next portal's 105.
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.PortalInfo; delete from belnetia.Clients; delete from machNameTab; delete from machGroup;
                delete from userIpInfo; delete from scriptAssignment; delete from kasadmin.org;
                insert into kasadmin.org (id, ref) values (5, 'acme'), (6, 'beta'), (7, 'gamma');
                insert into machGroup (machGroupGuid, orgFK) values (11, 5), (12, 6), (13, 7);
                insert into machNameTab (agentGuid, machGroupGuid, partitionId) values (101, 11, 1), (102, 11, 1), (103, 12, 1), (104, 11, 1), (105, 13, 1), (106, 11, 1);
                insert into userIpInfo (agentGuid, osType, osInfo) values (101, 'Windows 10', 'x64'), (102, 'Windows 10', 'x64'), (103, 'Windows 10', 'x64'),
                    (104, 'Mac OS X', ''), (105, 'Windows 10', 'x64');
                insert into belnetia.PortalInfo (Id, PortalKey, OrgId, InstallType, AutoInstall, PartitionId) values
                    ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB-CCCC-DDDD-EEEE', 5, 0, 1, 1),
                    ('7f9619ff-8b86-d011-b42d-00c04fc964ff', 'FFFF-BBBB-CCCC-DDDD-EEEE', 12, 1, 0, 1),
                    ('8f9619ff-8b86-d011-b42d-00c04fc964ff', 'GGGG-BBBB-CCCC-DDDD-EEEE', 13, 1, 1, 1);
                insert into belnetia.Clients (Id, PartitionId, StatusId) values (102, 1, 2)");

            Assert.True(Hermes.Runner.Create("belnetia.TelsaTia.AutoInstallTasks", null).Process());

            // Agents 101, 104 and 105 become clients with status 1 and get a schedType 2 script
            // assigned by *system*; 102 keeps its existing status 2 and gets no script, and 103
            // gets neither. Mac agent 104 receives 1601600118 where the Windows agents receive
            // 1601600108, so the script follows the agent's OS. 106 is left out of both queries
            // because the test only needs it not to block 105.
            Assert.Equal("101:1,102:2,104:1,105:1", ADOGateway.ExecuteScalarString("select string_agg(Id || ':' || StatusId, ',' order by Id) from belnetia.Clients where Id <> 106"));
            Assert.Equal("1601600108:101:*system*,1601600118:104:*system*,1601600108:105:*system*", ADOGateway.ExecuteScalarString(
                "select string_agg(scriptId || ':' || agentGuid || ':' || actionAdmin, ',' order by agentGuid) from scriptAssignment where schedType = 2 and agentGuid <> 106"));
        }

        [Fact]
        public void ApFailureConsumerAnswersDone() =>
            Assert.True(Hermes.Runner.Create("belnetia.TelsaTia.VerifyInstalledHealthCheckApFailureConsumer", "<rows/>").Process());
    }
}
