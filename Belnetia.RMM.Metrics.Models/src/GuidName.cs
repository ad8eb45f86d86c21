/*
 * Pairs a string id with a name, and returns a list of these pairs inside the shared result
 * envelope.
 */
using System.Collections.Generic;

namespace Belnetia.RMM.Metrics.Models
{
    public class GuidName
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class GuidNameResultInfo : ResultInfo
    {
        public IList<GuidName> nameList { get; set; }
    }
}
