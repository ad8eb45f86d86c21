/*
 * Links one exclusion rule id to one view id under its own Guid.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ExclusionView
    {
        public Guid Id { get; set; }
        public Guid ExclusionRuleId { get; set; }

        public decimal ViewId { get; set; }
    }
}
