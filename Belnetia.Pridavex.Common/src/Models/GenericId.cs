/*
 * Identifier carriers: a numeric id on its own, or a string id paired with a session id.
 */
namespace Belnetia.Pridavex.Common.Models
{
    public class GenericId
    {
        public long id { get; set; }
    }

    public class GenericIdWithSession
    {
        public string Id { get; set; }
        public string SessionId { get; set; }
    }
}
