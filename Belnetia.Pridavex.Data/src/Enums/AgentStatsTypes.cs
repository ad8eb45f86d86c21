namespace Belnetia.Pridavex.Data.Enums
{
    /// <summary>
    /// The dashboard's names for the stat ids of belnetia.DashboardStats, which StatisticsHelper.UpdateBelnetiaStats
    /// writes as StatisticsHelper.EnumBelnetiaStats; each is the stat that the dashboard result property it fills names
    /// (InstallsPerDay, OptRunPerDay, OptFailPerDay, InstallFailPerDay, TotalInstallsPerDay; "optimizations" are
    /// threats removed, their fails the threats left active).
    /// </summary>
    public enum AgentStatsTypes
    {
        TryNowInstall = StatisticsHelper.EnumBelnetiaStats.DailyInstallsSucceed,
        TotalOptimizations = StatisticsHelper.EnumBelnetiaStats.DailyThreatsRemoved,
        TotalOptimizationAndTotalOptimizationFails = StatisticsHelper.EnumBelnetiaStats.DailyActiveThreats,
        TotalOptimizationFails = StatisticsHelper.EnumBelnetiaStats.DailyInstallsFailed,
        TryNowInstallFails = StatisticsHelper.EnumBelnetiaStats.TotalInstalls
    }
}
