using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Serialization;

/// <summary>
/// Registers services: the generated ConfigureServices registers the serializer as a singleton from
/// its attribute, so the prebuilt options and their caches are shared.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
