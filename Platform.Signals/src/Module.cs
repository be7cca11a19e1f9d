using Platform.DependencyInjection;

namespace Platform.Signals;

/// <summary>
/// Signals Service Module: the generated ConfigureServices registers the services in
/// Platform.Signals.Services from their attributes.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
