/*
 * Describes pager entries, each a display name with its page number, collected in a list.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    public class Page
    {
        public string displayName { get; set; }
        public int pageNumber { get; set; }
    }

    public class Pager
    {
        public IList<Page> pageOverview { get; set; }
    }
}
