/*
 * Requires a settable Guid Id, the Guid-keyed counterpart of IEntity.
 */
using System;
namespace Belnetia.Pridavex.Common.Models
{
    public interface IGuidEntity
    {
        Guid Id { get; set; }
    }
}
