/*
 * Tests for the dashboard controller against a seed of three machine groups in two organisations,
 * four machines, three clients with status and threat counts, and daily stat rows. The expected
 * totals are worked out by hand from the seed. For example, removed threats are 4 + 2 + 6 = 12 and
 * active threats are 1 + 3 + 0 = 4 across all groups. The last two tests add a second partition's
 * data and narrow the admin's scope, and expect those groups to be dropped.
 */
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
            // Groups 100 and 101 belong to organisation 10 and group 110 to organisation 11.
            // Machine 503 has no client row, so machines count 4 and installs count 3.
            ADOGateway.ExecuteNonQuery(Db.AdminSession + @"delete from kasadmin.org; delete from machGroup; delete from machNameTab; delete from belnetia.clients;
                delete from belnetia.ClientStatus; delete from belnetia.DashboardStats; delete from scopeMachGroup;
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
            // Stat 2 summed per day across groups gives 1 + 2 = 3 on the first day and 3 + 5 = 8
            // on the second, oldest first; Installs14 is their sum, 11.
            Assert.Equal(new[] { 3, 8 }, all.InstallsPerDay);
            Assert.Equal(new[] { 4, 2, 1, 9 }, new[] { all.OptRunPerDay[0], all.OptFailPerDay[0], all.InstallFailPerDay[0], all.TotalInstallsPerDay[0] });
            // 75 is 3 clients out of 4 machines, and 67 is two of the three clients, rounded.
            Assert.Equal(new[] { 12, 4, 4, 3, 75, 67, 11, 14 }, new[] { all.TotalThreatsRemoved, all.ActiveThreads, all.TotalMachines,
                all.TotalInstalls, all.PercentInstalls, all.PercentFailedInstalls, all.Installs14, all.PercentFailedOptimizations });
            var group = c.GetQuickCharts("1234", "101", "g");
            // Group 101 alone gives 1 then 3; it has machines 500 and 503 but only client 500.
            Assert.Equal(new[] { 1, 3 }, group.InstallsPerDay);
            Assert.Equal(new[] { 4, 1, 2, 1, 4 }, new[] { group.TotalThreatsRemoved, group.ActiveThreads, group.TotalMachines, group.TotalInstalls, group.Installs14 });
            var org = c.GetQuickCharts("1234", "10", "o");
            // Organisation 10 takes groups 100 and 101, giving 1 + 2 = 3 on the first day and 3 on
            // the second. Its two clients give 50 per cent failed.
            Assert.Equal(new[] { 3, 3 }, org.InstallsPerDay);
            Assert.Equal(new[] { 10, 1, 3, 2, 50 }, new[] { org.TotalThreatsRemoved, org.ActiveThreads, org.TotalMachines, org.TotalInstalls, org.PercentFailedInstalls });
        }

        [Fact]
        public void StatSeriesNewestFirstForAllGroupsOneGroupAndOneOrganisation()
        {
            var c = new DashboardController();
            var all = c.GetStatsData("1234", 2, "0", "g", 14).Data;
            // Unix seconds one day (86400) apart, newest first, which is the reverse of the quick
            // chart order.
            Assert.Equal(new long[] { 1767312000, 1767225600 }, all.Select(p => p.TimeTick));
            Assert.Equal(new[] { 8, 3 }, all.Select(p => p.Value));
            Assert.Equal(new[] { 3, 1 }, c.GetStatsDataForChart("1234", 2, "101", "g", 14).Data.Select(p => p.Value));
            // With a span of 1 only the newest point is left, which is group 101's 3.
            Assert.Equal(new[] { 3 }, c.GetStatsDataForChart("1234", 2, "10", "o", 1).Data.Select(p => p.Value));
        }

        [Fact]
        public void ThreatTotalsForAllGroupsOrOneGroupOnlyWithASession()
        {
            var c = new DashboardController();
            Assert.Equal(4, c.GetActiveThreat("0", null, "1234"));
            Assert.Equal(3, c.GetActiveThreat("110", null, "1234"));
            Assert.Equal(12, c.GetThreatsRemoved("0", null, "1234"));
            Assert.Equal(4, c.GetThreatsRemoved("101", null, "1234"));
            // An unknown session gives 0 rather than an error.
            Assert.Equal(0, c.GetActiveThreat("0", null, "999"));
            Assert.Equal(0, c.GetThreatsRemoved("0", null, "999"));
        }

        [Fact]
        public void AnotherPartitionsGroupIsLeftOut()
        {
            ADOGateway.ExecuteNonQuery(@"insert into machGroup (machGroupGuid, groupName, orgFK, partitionId) values (200, 'x', 20, 2);
                insert into machNameTab (agentGuid, machName, machGroupGuid, partitionId) values (600, 'px1', 200, 2);
                insert into belnetia.clients (id, partitionId, statusId) values (600, 2, 3);
                insert into belnetia.ClientStatus (id, clientId, groupGuid, threatsRemoved, activeThreats) values (gen_random_uuid(), 600, 200, 50, 7);
                insert into belnetia.DashboardStats (statId, eventTime, value, partitionId, groupGuid) values (2, '2026-01-02', 40, 2, 200)");
            var c = new DashboardController();
            var all = c.Get("1234", "0", "g");
            // Partition 2's group, machine and stats do not change partition 1's totals.
            Assert.Equal(new[] { 12, 4, 3, 75, 67 }, new[] { all.TotalThreatsRemoved, all.ActiveThreads, all.TotalInstalls, all.PercentInstalls, all.PercentFailedInstalls });
            var other = c.GetQuickCharts("1234", "200", "g");
            // A group of another partition yields all zeros even when asked for by its id.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, new[] { other.TotalThreatsRemoved, other.ActiveThreads, other.TotalMachines, other.TotalInstalls,
                other.Installs14, other.InstallsPerDay.Sum() });
        }

        [Fact]
        public void GroupOutsideTheAdminsScopeIsLeftOut()
        {
            // The session's scope now holds only group 100.
            ADOGateway.ExecuteNonQuery(@"insert into adminScope (id, ref) values (4, 'Team'); insert into scopeMachGroup (adminScopeFK, machGroupGuid) values (4, 100);
                update appSession set adminScopeFK = 4");
            var c = new DashboardController();
            // Group 101 is outside the scope, so its series is empty.
            Assert.Empty(c.GetStatsDataForChart("1234", 2, "101", "g", 14).Data);
            // Organisation 10 keeps only group 100's single row, with value 2.
            Assert.Equal(new[] { 2 }, c.GetStatsDataForChart("1234", 2, "10", "o", 14).Data.Select(p => p.Value));
        }
    }
}
