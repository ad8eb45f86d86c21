/*
 * Holds one page of ExclusionRule rows with total and filtered counts and a draw number, in the
 * same shape as PortalDto.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ExclusionRuleList
    {

        public IList<ExclusionRule> data { get; set; }

        public int recordsTotal { get; set; }

        public int recordsFiltered { get; set; }

        public int draw { get; set; }
    }
}
