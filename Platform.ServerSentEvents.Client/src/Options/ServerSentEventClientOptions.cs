using System.Net.Http;
using Platform.DependencyInjection;

namespace Platform.ServerSentEvents.Options;

/// <summary>
/// How a client connection notices a dead server: not at all (Unknown), TCP keep-alive probes,
/// HTTP/2 pings, or the server's "$keepalive" blank lines with a read timeout (Sse).
/// </summary>
public enum KeepAliveMethod
{
    Unknown,
    Tcp,
    Http,
    Sse,
}

/// <summary>
/// Defaults of the client ("Events:Client") for the settings a destination leaves unset.
/// </summary>
[OptionsRegistration("Events:Client")]
public class ServerSentEventClientOptions
{
    /// <summary>
    /// The client name subscriptions without clients are made for; null gives the machine name.
    /// </summary>
    public string ClientName { get; set; }
    public KeepAliveMethod? KeepAlive { get; set; }
    public string TcpKeepAliveTime { get; set; }
    public string TcpKeepAliveInterval { get; set; }
    public int? TcpKeepAliveRetryCount { get; set; }
    public string HttpKeepAlivePingDelay { get; set; }
    public string HttpKeepAlivePingTimeout { get; set; }
    public HttpKeepAlivePingPolicy? HttpKeepAlivePingPolicy { get; set; }
    public string SseKeepAliveDuration { get; set; }
    public string ReconnectDelay { get; set; }
    public bool? LogEventBody { get; set; }

    public string GetClientName() => ClientName ?? Environment.MachineName;
}
