using System.Collections.Generic;

namespace Belnetia.Pridavex.Api.Models
{
    public class SeriesIntValueTimeTic
    {
        public long TimeTic { get; set; }
        public int Value { get; set; }
    }

    public class ChartCollection
    {
        public int Total { get; set; }
        public IList<Chart> Charts { get; set; }
    }

    public class Chart
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public IList<SeriesIntValueTimeTic> Data { get; set; }
    }
}
