/*
 * Wraps a sequence of GenericId values so that several ids travel as one object.
 */
using System.Collections.Generic;

namespace Belnetia.Pridavex.Common.Models
{
    public class GenericIdCollection
    {
        public IEnumerable<GenericId> ids { get; set; }
    }
}
