using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Client;

/// <summary>
/// Registers the client: the generated ConfigureServices adds the client, its connection factory and
/// the client options.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
