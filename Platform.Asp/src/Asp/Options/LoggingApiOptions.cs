/*
 * Options bound from Logging:Api: the on switch, the path and whether authentication is required.
 */
using Platform.DependencyInjection;

namespace Platform.Asp.Options;

[OptionsRegistration("Logging:Api")]
public class LoggingApiOptions
{
    public bool Enabled { get; set; }
    public string Path { get; set; } = "/api/v1/logging";
    public bool RequireAuthentication { get; set; } = true;
}
