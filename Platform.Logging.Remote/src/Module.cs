using Platform.DependencyInjection;

namespace Platform.Logging.Remote
{
    /// <summary>
    /// Represents the <see cref="IServiceCollection"/> configuration module: the generated
    /// ConfigureServices binds RemoteLoggerOptions to "Logging:Remote" and registers
    /// RemoteLoggerCleanupTask as a singleton and IBackgroundTask, from their attributes.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
