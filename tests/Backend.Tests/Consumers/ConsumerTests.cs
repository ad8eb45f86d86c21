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
            ADOGateway.ExecuteNonQuery(@"delete from belnetia.PortalInfo; delete from belnetia.Clients; delete from machNameTab; delete from machGroup;
                delete from userIpInfo; delete from scriptAssignment; delete from kasadmin.org;
                insert into kasadmin.org (id, ref) values (5, 'acme'), (6, 'beta');
                insert into machGroup (machGroupGuid, orgFK) values (11, 5), (12, 6);
                insert into machNameTab (agentGuid, machGroupGuid, partitionId) values (101, 11, 1), (102, 11, 1), (103, 12, 1), (104, 11, 1);
                insert into userIpInfo (agentGuid, osType, osInfo) values (101, 'Windows 10', 'x64'), (102, 'Windows 10', 'x64'), (103, 'Windows 10', 'x64'),
                    (104, 'Mac OS X', '');
                insert into belnetia.PortalInfo (Id, PortalKey, OrgId, InstallType, AutoInstall, PartitionId) values
                    ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'AAAA-BBBB-CCCC-DDDD-EEEE', 5, 0, 1, 1),
                    ('7f9619ff-8b86-d011-b42d-00c04fc964ff', 'FFFF-BBBB-CCCC-DDDD-EEEE', 12, 1, 0, 1);
                insert into belnetia.Clients (Id, PartitionId, StatusId) values (102, 1, 2)");

            Assert.True(Hermes.Runner.Create("belnetia.TelsaTia.AutoInstallTasks", null).Process());

            Assert.Equal("101:1,102:2,104:1", ADOGateway.ExecuteScalarString("select string_agg(Id || ':' || StatusId, ',' order by Id) from belnetia.Clients"));
            Assert.Equal("1601600108:101:*system*,1601600118:104:*system*", ADOGateway.ExecuteScalarString(
                "select string_agg(scriptId || ':' || agentGuid || ':' || actionAdmin, ',' order by agentGuid) from scriptAssignment where schedType = 2"));
        }

        [Fact]
        public void ApFailureConsumerAnswersDone() =>
            Assert.True(Hermes.Runner.Create("belnetia.TelsaTia.VerifyInstalledHealthCheckApFailureConsumer", "<rows/>").Process());
    }
}
