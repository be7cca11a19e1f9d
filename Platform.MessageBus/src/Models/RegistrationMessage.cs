/*
 * Holds an array of registration entries carried as one message.
 */
namespace Platform.MessageBus.Models
{
    public class RegistrationMessage
    {
        public RegistrationInfo[] Registrations { get; set; }
    }
}
