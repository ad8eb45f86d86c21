/*
 * Carries the editable fields of an exclusion rule with a single view id. It has no timestamps and
 * no view name.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ExclusionRuleDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public int ViewId { get; set; }

        public bool isActive { get; set; }

        public int ModifyUserId { get; set; }
    }
}
