/*
 * Carries table paging and sorting request values (draw, start, length, limit, sort property and
 * direction); SortProperty pairs a property name with a direction.
 */
namespace Belnetia.Pridavex.Common.Models.Paging
{

    public class SortProperty{
        public string property { get; set; }
        public string direction { get; set; }
    }

    public class DataTableConfig
    {

        public int draw{ get; set; }
        public int start { get; set; }
        public int length { get; set; }

        public int limit { get; set; }

        public string sortingProperty { get; set; }

        public string sortingDir { get; set; }
    }
}
