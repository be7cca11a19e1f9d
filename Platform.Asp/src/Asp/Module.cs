using Platform.DependencyInjection;

namespace Platform.Asp;

/// <summary>
/// The generated ConfigureServices registers IIdentityPasswordGenerator and binds LoggingApiOptions
/// ("Logging:Api") and RequestLoggerOptions (":Logging:Options", from the configuration root).
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
