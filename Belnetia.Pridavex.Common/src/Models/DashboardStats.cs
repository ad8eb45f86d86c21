/*
 * Result shapes for the dashboard: DashboardStatsResult carries a series of DashboardStats points,
 * and DashboardStatsMiniResult carries totals, percentages and per-day arrays. Both inherit
 * ResultInfo's Success and message fields, so a failure travels in the same type as the data.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    /// <summary>One day's value of a dashboard stat (also the point of 004's Chart series).</summary>
    public class DashboardStats
    {
        public long TimeTick { get; set; }
        public int Value { get; set; }
    }

    public class DashboardStatsResult : ResultInfo
    {
        public IList<DashboardStats> Data { get; set; }
    }

    public class DashboardStatsMiniResult : ResultInfo
    {
        public int TotalThreatsRemoved { get; set; }
        public int ActiveThreads { get; set; }
        /// <summary>
        /// The five per-day arrays hold one int per day, and the percentage properties below are
        /// ints too, so they carry whole numbers only.
        /// </summary>
        public int[] InstallsPerDay { get; set; }
        public int[] OptRunPerDay { get; set; }
        public int[] OptFailPerDay { get; set; }
        public int[] InstallFailPerDay { get; set; }
        public int[] TotalInstallsPerDay { get; set; }
        public int TotalMachines { get; set; }
        public int PercentInstalls { get; set; }
        public int TotalInstalls { get; set; }
        public int OptimizationsRun14 { get; set; }
        public int Installs14 { get; set; }
        public int PercentFailedOptimizations { get; set; }
        public int PercentFailedInstalls { get; set; }
        public int TopOptInstalls14 { get; set; }
        public int BottomOptInstalls14 { get; set; }
        public int TopFailedInstalls14 { get; set; }
        public int BottomFailedInstalls14 { get; set; }
        public int TopFailedOptimizations14 { get; set; }
        public int BottomFailedOptimizations14 { get; set; }
    }
}
