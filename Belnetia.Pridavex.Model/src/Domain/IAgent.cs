/*
 * Generic contract for a source that returns a sequence of agents of type T.
 */
namespace Belnetia.Pridavex.Model.Domain
{
    public interface IAgent<T>
    {
        System.Collections.Generic.IEnumerable<T> GetAgents();
    }
}
