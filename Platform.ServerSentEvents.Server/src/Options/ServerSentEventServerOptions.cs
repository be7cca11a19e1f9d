using System;
using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Options;

/// <summary>
/// Settings of the server-sent events server ("Events:Server").
/// </summary>
[OptionsRegistration("Events:Server")]
public class ServerSentEventServerOptions
{
    /// <summary>
    /// The path the middleware answers; requests under it carry the connection id.
    /// </summary>
    public string ListenPath { get; set; } = "/api/v1/events";

    /// <summary>
    /// The server's name; null gives the machine name.
    /// </summary>
    public string ServerName { get; set; }

    public bool RequireAuthentication { get; set; } = true;

    /// <summary>
    /// Only requests that accept text/event-stream are answered.
    /// </summary>
    public bool CheckContentType { get; set; }

    public bool? LogEventBody { get; set; }

    /// <summary>
    /// Sent with each event as "retry:"; null sends none.
    /// </summary>
    public string ClientReconnectionDelay { get; set; }

    public string GetServerName() => ServerName ?? Environment.MachineName;

    public TimeSpan? GetClientReconnectionDelay() => ClientReconnectionDelay.ToTimeSpan();
}
