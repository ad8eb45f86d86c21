/*
 * Describes an exclusion rule with its name, description, active flag, modifying user and view.
 * The create and modify times are longs, not DateTime.
 */
using System;

namespace Belnetia.Pridavex.Model.Domain
{
    public class ExclusionRule
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long CreateDateTime { get; set; }

        public long ModifyDateTime { get; set; }

        public bool IsActive { get; set; }

        public int ModifyUserId { get; set; }

        public int ViewId { get; set; }

        public string ViewName { get; set; }
    }
}
