namespace Belnetia.Pridavex.Model.DTO
{
    /// <summary>
    /// used for commands and runScript
    /// </summary>
    public class ClientIdDTO
    {
        public string SessionId { get; set; }
        public string ClientId { get; set; }
    }

    public class AgentCommand : ClientIdDTO
    {
        public string Command { get; set; }
    }
}
