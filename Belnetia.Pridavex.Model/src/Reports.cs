/*
 * Row and result shapes for reports. Each row type has a matching ResultInfo subclass that carries
 * an IList of it: daily totals, cleaned-threat totals, threat-type totals, threat log entries and
 * active-threat counts. ExecReportParams carries a session, start and end times as longs, a group
 * and a search type. SortProperty names a property and a direction.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Model
{
    /// <summary>
    /// Declares no members.
    /// </summary>
    public class Reports
    {
    }

    public class DailyTotal
    {
        /// <summary>
        /// Count is a string here, while the other totals in this file use int or long.
        /// </summary>
        public string Count { get; set; }
        public string Day { get; set; }
    }

    public class DailyTotalResult : ResultInfo
    {
        public IList<DailyTotal> Data { get; set; }
    }


    public class DailyThreatCleanTotal
    {
        public int ThreatsCleaned { get; set; }
        public string Day { get; set; }
    }
    public class DailyThreatCleanTotalResult : ResultInfo
    {
        public IList<DailyThreatCleanTotal> Data { get; set; }
    }

    public class ThreatTypeTotals
    {
        public string FileType { get; set; }

        public long Count { get; set; }
    }
    public class ThreatTypeTotalsResult : ResultInfo
    {
        public IList<ThreatTypeTotals> Data { get; set; }
    }

    public class ThreatLogList
    {
        public string MachineName {get; set; }

        public long EventTime { get; set; }

        public string Infection { get; set; }

        public string FileName { get; set; }

    }
    public class ThreatLogListResult : ResultInfo
    {
        /// <summary>
        /// Besides the rows, this result carries separate machine and threat totals.
        /// </summary>
        public IList<ThreatLogList> Data { get; set; }

        public int TotalMachines { get; set; }

        public int TotalThreats { get; set; }
    }

    public class ActiveThreatList
    {
        public string MachineName { get; set; }
        public long Count { get; set; }
    }

    public class ActiveThreatListResult : ResultInfo
    {
        public IList<ActiveThreatList> Data { get; set; }
    }

    /// <summary>
    /// StartDate and EndDate are longs, not DateTime, so their unit depends on the caller.
    /// </summary>
    public class ExecReportParams
    {
        public string SessionId { get; set; }

        public long StartDate { get; set; }

        public long EndDate { get; set; }

        public string GroupId { get; set; }

        public string SearchType { get; set; }
    }

    public class SortProperty
    {
        public string property { get; set; }
        public string direction { get; set; }
    }
}
