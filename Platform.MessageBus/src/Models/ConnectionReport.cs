namespace Platform.MessageBus.Models
{
    /// <summary>
    /// One transport's registrations in an answer to a connection query (a null name is the
    /// reporting host itself).
    /// </summary>
    public class ConnectionReport
    {
        public string? TransportName { get; set; }
        public HostRegistration[]? Registrations { get; set; }
    }
}
