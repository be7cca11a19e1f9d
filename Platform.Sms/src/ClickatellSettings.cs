/*
 * Holds the connection values that ClickatellService copies into its fields at start and on each
 * change.
 */
using Platform.DependencyInjection;

namespace Platform.Sms
{
    [OptionsRegistration("Clickatell")]
    public class ClickatellSettings
    {
        public string WebAddress { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientID { get; set; }
        public string ApiID { get; set; }
    }
}
