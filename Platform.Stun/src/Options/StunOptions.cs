/*
 * Holds the STUN server's hostname or IP address and the UDP port that queries go to.
 */
using Platform.DependencyInjection;

namespace Platform.Stun.Options
{
    [OptionsRegistration("Stun")]
    public class StunOptions
    {
        public string Hostname { get; set; } = "stun.example";
        
        public int Port { get; set; } = 3478;
    }
}
