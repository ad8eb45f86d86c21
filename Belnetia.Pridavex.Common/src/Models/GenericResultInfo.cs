/*
 * Per-day chart results that carry ResultInfo status: a total, a maximum, data and label arrays,
 * and in the second type a second data series.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public class GenericCountByDayResult : ResultInfo
    {
        public int Total { get; set; }
        public int Max { get; set; }
        public int[] Data { get; set; }
        public string[] Labels { get; set; }
    }

    public class GenericCountData2ByDayResult : ResultInfo
    {
        public int Total { get; set; }
        public int Max { get; set; }
        public int[] Data { get; set; }
        public int[] Data2 { get; set; }
        public string[] Labels { get; set; }
    }
}
