/*
 * Carries a session id, a list of client ids held as one string, a select-all flag, and group,
 * view and name values.
 */
namespace Belnetia.Pridavex.Model.DTO
{
    public class ClientListDTO
    {
        public string SessionId { get; set; }
        public string ClientIds { get; set; }
        public bool SelectAll { get; set; }
        public string Group { get; set; }
        public string View { get; set; }
        public string Name { get; set; }
    }
}
