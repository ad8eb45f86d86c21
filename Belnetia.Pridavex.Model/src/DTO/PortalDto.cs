/*
 * Holds one page of PortalInfo rows together with total and filtered record counts and a draw
 * number.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Model.DTO
{
    public class PortalDto
    {
        public IList<PortalInfo> data { get; set; }

        public int recordsTotal { get; set; }

        public int recordsFiltered { get; set; }

        public int draw { get; set; }
    }
}
