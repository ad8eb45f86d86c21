/*
 * Groups dashboard charts, each an id and title over a list of DashboardStats, with a count kept
 * beside the list.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class ChartCollection
    {
        public int Total { get; set; }
        public IList<Chart> Charts { get; set; }
    }

    public class Chart
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public IList<DashboardStats> Data { get; set; }
    }
}
