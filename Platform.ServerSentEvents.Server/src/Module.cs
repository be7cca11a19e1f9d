using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Server;

/// <summary>
/// Registers the server: the generated ConfigureServices adds the background task (also resolved as
/// IServerSentEventServer, IServerSentEventDispatcher and IBackgroundTask), the event factory and
/// the server options.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
