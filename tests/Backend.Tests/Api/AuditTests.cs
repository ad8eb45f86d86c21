/*
 * Checks AuditController's audit lists for one agent and for a machine group. The constructor
 * clears the audit tables and seeds one row of each kind per agent, so every per-agent list holds
 * one row and every list for group 42 holds two. A reflective theory calls each list method and
 * its ByGroup twin by name, and a fact checks the fields of the group asset list.
 */
using System;
using System.Linq;
using Belnetia.Pridavex.Api.Controllers;
using Belnetia.Pridavex.Common.Models;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Api
{
    /// <summary>Audit inventory of one agent and of a machine group (004 AuditController).</summary>
    [Collection("db")]
    public class AuditTests
    {
        /// <summary>
        /// users gets each agent's id, -60, and the id plus 5000, so agent 1001 has install id
        /// 6001.
        /// </summary>
        public AuditTests()
        {
            // pc01 and pc02 in group 42, pc03 in group 43; one audit row of each kind per agent
            ADOGateway.ExecuteNonQuery(@"delete from machNameTab; delete from users; delete from userIpInfo; delete from auditRsltSmbios;
                delete from auditRsltCpu; delete from auditRsltDisks; delete from auditRsltHwDrives; delete from auditRsltLicense;
                delete from auditRsltStartupApps; delete from auditRsltPrinters; delete from auditRsltApps; delete from auditRsltSecurityProducts;
                delete from auditRsltUserAccounts; delete from auditRsltPort; delete from auditRsltDiskPartitions;
                insert into machNameTab (agentGuid, machName, groupName, machGroupGuid) values (1001, 'pc01', 'sales', 42), (1002, 'pc02', 'sales', 42), (1003, 'pc03', 'hr', 43);
                insert into users select agentGuid, -60, agentGuid + 5000 from machNameTab;
                insert into userIpInfo (agentGuid, ipAddress) select agentGuid, '10.0.0.1' from machNameTab;
                insert into auditRsltSmbios (agentGuid, manufacturer) select agentGuid, 'Acme' from machNameTab;
                insert into auditRsltCpu select agentGuid, 'Xeon', 3000, 4, 8192 from machNameTab;
                insert into auditRsltDisks select agentGuid, 0, 'C', 100, 500, 'Fixed', 'OS', 'NTFS' from machNameTab;
                insert into auditRsltHwDrives select agentGuid, 0, 'Acme', 'SSD', '1', 5 from machNameTab;
                insert into auditRsltLicense select agentGuid, 'Acme', 'Office', 'X1', '16', '2023-01-02', 'KEY' from machNameTab;
                insert into auditRsltStartupApps select agentGuid, 0, 'agent', 'agent.exe', 'SYSTEM' from machNameTab;
                insert into auditRsltPrinters select agentGuid, 0, 'Laser', 'LPT1', 'L1', 0, 64 from machNameTab;
                insert into auditRsltApps select agentGuid, 'Office', '16', 'word.exe', 'Acme', 'Word', '2023-01-02', 12, 'C:\Office', 0, 1, 1 from machNameTab;
                insert into auditRsltSecurityProducts select agentGuid, 0, 1, 'Belnetia', 'Acme', '2', 1, 1, 0 from machNameTab;
                insert into auditRsltUserAccounts select agentGuid, 0, 'joe', 'Joe', '', 0, 0, 1, 0, 1, 'C:\Users\joe' from machNameTab;
                insert into auditRsltPort select agentGuid, 'USB1', 'USB', 'USB', 'USB' from machNameTab;
                insert into auditRsltDiskPartitions (agentGuid, partitionName, type, diskIndex, partitionIndex, size, isPrimaryPartition,
                    isBootable, isActiveBootPartition, health, fragmentationLevel) select agentGuid, 'C:', 'NTFS', 0, 1, 500, 1, 1, 1, 0, 3 from machNameTab");
        }

        [Theory]
        [InlineData("GetMachineAsset"), InlineData("GetCpuList"), InlineData("GetDiskList"), InlineData("GetHwDriveList")]
        [InlineData("GetLicenseList"), InlineData("GetStartupApps"), InlineData("GetPrinterList"), InlineData("GetApplicationList")]
        [InlineData("GetSecurityAppList"), InlineData("GetUserAccountList"), InlineData("GetPortList"), InlineData("GetDiskPartitionList")]
        public void ListOfAgentAndOfGroup(string action)
        {
            // Finds the public method by name and calls it on a new controller with the decimal
            // id. The group call uses the same action name with 'ByGroup' added.
            Func<string, decimal, ResultInfo> call = (name, id) => (ResultInfo)typeof(AuditController).GetMethod(name).Invoke(new AuditController(), new object[] { id });
            var agent = call(action, 1001m);
            var group = call(action + "ByGroup", 42m);
            Assert.True(agent.Success && group.Success, agent.LogMessage + group.LogMessage);
            // Total is read by reflection on the returned object's runtime type, so one lambda
            // serves every action.
            Assert.Equal((1, 2), ((int)agent.GetType().GetProperty("Total").GetValue(agent), (int)group.GetType().GetProperty("Total").GetValue(group)));
        }

        [Fact]
        public void MachineAssetsOfGroup()
        {
            var r = new AuditController().GetMachineAssetByGroup(42m);
            var a = r.Assets.OrderBy(x => x.GroupId).ToList();
            // GroupId joins the machine name and the group name with a dot.
            Assert.Equal(new[] { "pc01.sales", "pc02.sales" }, a.Select(x => x.GroupId));
            // The offset and the install id come back as strings, '-60' and '6001' (1001 + 5000).
            Assert.Equal(("Acme", "10.0.0.1", "-60", "6001"), (a[0].Manufacturer, a[0].IpAddress, a[0].TzOffsetMin, a[0].AgentInstGuid));
            // The '2023-01-02' text stored for the application is read back as a DateTime.
            Assert.Equal(new DateTime(2023, 1, 2), new AuditController().GetApplicationList(1001m).Applications[0].LastModifiedDate);
        }
    }
}
