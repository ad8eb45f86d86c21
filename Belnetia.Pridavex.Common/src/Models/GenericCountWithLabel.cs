/*
 * Small data holders: a labeled count that also carries ResultInfo status, a bare count and a bare
 * day number.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public class GenericCountWithLabel : ResultInfo
    {
        public string Label { get; set; }

        public int Count { get; set; }
    }

    public class GenericCountList
    {
        public int Count { get; set; }
    }

    public class GenericLabelList
    {
        public int Day { get; set; }
    }
}
