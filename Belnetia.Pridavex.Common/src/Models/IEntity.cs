/*
 * Requires a settable decimal Id as an entity's key.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public interface IEntity
    {
        decimal Id { get; set; }
    }
}
