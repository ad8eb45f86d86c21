/*
 * Has the same shape as the string-id pair but with a decimal id, and returns a list of these
 * pairs in a result envelope.
 */
using System.Collections.Generic;

namespace Belnetia.RMM.Metrics.Models
{
    public class IdName
    {
        public decimal id { get; set; }
        public string name { get; set; }
    }

    public class IdNameResultInfo : ResultInfo
    {
        public IList<IdName> nameList { get; set; }
    }
}
