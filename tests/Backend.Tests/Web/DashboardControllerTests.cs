using System.Linq;
using Belnetia.Pridavex.Web.Controllers;
using Pridavex.Commons.DataAccess.ADO;
using Xunit;

namespace Backend.Tests.Web
{
    /// <summary>The dashboard (009): quick stats with mini charts, a stat's chart series and threat totals, for all
    /// groups of the admin's scope (groupId 0), one machine group, or one organisation (type "o").</summary>
    [Collection("db")]
    public class DashboardControllerTests
    {
        public DashboardControllerTests()
        {
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from kasadmin.org; delete from machGroup; delete from machNameTab; delete from belnetia.clients;
                delete from belnetia.ClientStatus; delete from belnetia.DashboardStats;
                insert into machGroup (machGroupGuid, groupName, orgFK, partitionId) values (100, 'a', 10, 1), (101, 'a.sub', 10, 1), (110, 'b', 11, 1);
                insert into machNameTab (agentGuid, machName, machGroupGuid, partitionId) values (500, 'pc1', 101, 1), (501, 'pc2', 110, 1), (502, 'pc3', 100, 1), (503, 'pc4', 101, 1);
                insert into belnetia.clients (id, partitionId, statusId) values (500, 1, 2), (501, 1, 3), (502, 1, 3);
                insert into belnetia.ClientStatus (id, clientId, groupGuid, threatsRemoved, activeThreats) values
                    (gen_random_uuid(), 500, 101, 4, 1), (gen_random_uuid(), 501, 110, 2, 3), (gen_random_uuid(), 502, 100, 6, 0);
                insert into belnetia.DashboardStats (statId, eventTime, value, partitionId, groupGuid) values
                    (2, '2026-01-01', 1, 1, 101), (2, '2026-01-02', 3, 1, 101), (2, '2026-01-02', 5, 1, 110), (2, '2026-01-01', 2, 1, 100),
                    (7, '2026-01-02', 4, 1, 101), (8, '2026-01-02', 2, 1, 110), (3, '2026-01-02', 1, 1, 110), (10, '2026-01-02', 9, 1, 101)");
        }

        [Fact]
        public void QuickStatsForAllGroupsOneGroupAndOneOrganisation()
        {
            var c = new DashboardController();
            var all = c.Get("1234", "0", "g");
            Assert.Equal(new[] { 3, 8 }, all.InstallsPerDay);
            Assert.Equal(new[] { 4, 2, 1, 9 }, new[] { all.OptRunPerDay[0], all.OptFailPerDay[0], all.InstallFailPerDay[0], all.TotalInstallsPerDay[0] });
            Assert.Equal(new[] { 12, 4, 4, 3, 75, 67, 11, 14 }, new[] { all.TotalThreatsRemoved, all.ActiveThreads, all.TotalMachines,
                all.TotalInstalls, all.PercentInstalls, all.PercentFailedInstalls, all.Installs14, all.PercentFailedOptimizations });
            var group = c.GetQuickCharts("1234", "101", "g");
            Assert.Equal(new[] { 1, 3 }, group.InstallsPerDay);
            Assert.Equal(new[] { 4, 1, 2, 1, 4 }, new[] { group.TotalThreatsRemoved, group.ActiveThreads, group.TotalMachines, group.TotalInstalls, group.Installs14 });
            var org = c.GetQuickCharts("1234", "10", "o");
            Assert.Equal(new[] { 3, 3 }, org.InstallsPerDay);
            Assert.Equal(new[] { 10, 1, 3, 2, 50 }, new[] { org.TotalThreatsRemoved, org.ActiveThreads, org.TotalMachines, org.TotalInstalls, org.PercentFailedInstalls });
        }

        [Fact]
        public void StatSeriesNewestFirstForAllGroupsOneGroupAndOneOrganisation()
        {
            var c = new DashboardController();
            var all = c.GetStatsData("1234", 2, "0", "g", 14).Data;
            Assert.Equal(new long[] { 1767312000, 1767225600 }, all.Select(p => p.TimeTick));
            Assert.Equal(new[] { 8, 3 }, all.Select(p => p.Value));
            Assert.Equal(new[] { 3, 1 }, c.GetStatsDataForChart("1234", 2, "101", "g", 14).Data.Select(p => p.Value));
            Assert.Equal(new[] { 3 }, c.GetStatsDataForChart("1234", 2, "10", "o", 1).Data.Select(p => p.Value));
        }

        [Fact]
        public void ThreatTotalsForAllGroupsOrOneGroup()
        {
            var c = new DashboardController();
            Assert.Equal(4, c.GetActiveThreat("0"));
            Assert.Equal(3, c.GetActiveThreat("110"));
            Assert.Equal(12, c.GetThreatsRemoved("0"));
            Assert.Equal(4, c.GetThreatsRemoved("101"));
        }
    }
}
