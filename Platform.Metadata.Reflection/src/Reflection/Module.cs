using Platform.DependencyInjection;

namespace Platform.Metadata.Reflection;

    /// <summary>
    /// Static class that manages the configuration of generated services for the application's
    /// dependency injection container.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
