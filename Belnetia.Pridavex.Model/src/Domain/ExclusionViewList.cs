/*
 * Pairs an integer view id with its name.
 */
namespace Belnetia.Pridavex.Model.Domain
{
    public class ExclusionViewList
    {
        public int ViewId { get; set; }

        public string Name { get; set; }
    }
}
