using System.Net.Http;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Options;

namespace Platform.ServerSentEvents.Models;

/// <summary>
/// Client configuration settings.
/// </summary>
/// <param name="Url">Uri to connect client to.</param>
/// <param name="Username"></param>
/// <param name="Password"></param>
/// <param name="TcpKeepAliveTime"></param>
/// <param name="TcpKeepAliveInterval"></param>
/// <param name="TcpKeepAliveRetryCount"></param>
/// <param name="ReconnectDelay">Timespan for the delat between reconnect attempts - defaults to one second.</param>
/// <param name="SseKeepAliveDuration">Duration of request for Http keepalive.</param>
/// <param name="HttpKeepAlivePingPolicy"></param>
/// <param name="HttpKeepAlivePingDelay"></param>
/// <param name="HttpKeepAlivePingTimeout"></param>
/// <param name="LogEventBody"></param>
public record ServerSentEventDestination(
    string Url,
    string Username = default,
    string Password = default,
    KeepAliveMethod? KeepAlive = default,
    string TcpKeepAliveTime = default,
    string TcpKeepAliveInterval = default,
    int? TcpKeepAliveRetryCount = default,
    string HttpKeepAlivePingDelay = default,
    string HttpKeepAlivePingTimeout = default,
    HttpKeepAlivePingPolicy? HttpKeepAlivePingPolicy = default,
    string SseKeepAliveDuration = default,
    string ReconnectDelay = default,
    bool? LogEventBody = default)
{
    /// <summary>
    /// This is internal and is left out of the positional parameters, so callers outside the
    /// assembly cannot set it. It is filled only by GetDefaultsFromOptions, and the with-expression
    /// copies of a record keep it. GetClientName falls back to the machine name when it is still
    /// null.
    /// </summary>
    internal string ClientName { get; set; }

    /// <summary>
    /// Get the client name from this instance, or the machine name it is null.
    /// </summary>
    /// <returns></returns>
    public string GetClientName() => ClientName ?? Environment.MachineName;

    /// <summary>
    /// Get the reconnect delay for this destination.
    /// </summary>
    /// <returns>Timespan for the delay, defaults to 1 second.</returns>
    public TimeSpan GetReconnectDelay() => ReconnectDelay.ToTimeSpan(TimeSpan.FromSeconds(1));
   
    /// <summary>
    /// Get the keep alive method type.
    /// </summary>
    /// <returns>Instance of <see cref="KeepAliveMethod"/>, defaults to unknown.</returns>
    public KeepAliveMethod GetKeepAliveMethod() => KeepAlive ?? default;

    /// <summary>
    /// Get the http keep alive ping policy.
    /// </summary>
    /// <returns>Instance of <see cref="HttpKeepAlivePingPolicy"/> enum, defaults to WithActiveRequests.</returns>
    public HttpKeepAlivePingPolicy GetHttpKeepAlivePingPolicy() => HttpKeepAlivePingPolicy ?? default;
    
    /// <summary>
    /// Get the retry count for TCP keepalives.
    /// </summary>
    /// <returns>Retry count, defaults to 5 if not set.</returns>
    public int GetTcpKeepAliveRetryCount() => TcpKeepAliveRetryCount ?? 5;

    /// <summary>
    /// Get the Tcp keep alive ping delay timespan.
    /// </summary>
    /// <returns></returns>
    public TimeSpan GetTcpKeepAlivePingDelay() => TcpKeepAliveTime.ToTimeSpan(TimeSpan.FromMinutes(1));
    
    /// <summary>
    /// Get the Tcp keep alive ping timeout timespan.
    /// </summary>
    /// <returns></returns>
    public TimeSpan GetTcpKeepAlivePingTimeout() => TcpKeepAliveInterval.ToTimeSpan(TimeSpan.FromSeconds(20));
    
    /// <summary>
    /// Get the http keep alive ping delay timespan.
    /// </summary>
    /// <returns></returns>
    public TimeSpan GetHttpKeepAlivePingDelay() => HttpKeepAlivePingDelay.ToTimeSpan(TimeSpan.FromMinutes(5));

    /// <summary>
    /// Get the Http keep alive ping timeout timespan.
    /// </summary>
    /// <returns></returns>
    public TimeSpan GetHttpKeepAlivePingTimeout() => HttpKeepAlivePingTimeout.ToTimeSpan(TimeSpan.FromSeconds(20));
    
    /// <summary>
    /// Get the SSE keep alive duration time span.
    /// </summary>
    /// <returns></returns>
    public TimeSpan GetSseKeepAliveDuration() => SseKeepAliveDuration.ToTimeSpan(TimeSpan.FromMinutes(5));

    /// <summary>
    /// This builds a new destination in which every setting that is null on this instance is taken
    /// from the shared options, and any value set on the destination wins. Url, Username and
    /// Password are copied across without any fallback. KeepAlive falls back a second time to the
    /// enum default, so the result never holds a null KeepAlive, while the other nullable settings
    /// can stay null and are resolved later by the Get methods. For example, with ReconnectDelay
    /// null here and "00:00:05" in the options, the result carries "00:00:05". If both are null,
    /// GetReconnectDelay returns one second. ClientName is set in the object initializer because it
    /// is not a positional parameter.
    /// </summary>
    internal ServerSentEventDestination GetDefaultsFromOptions(ServerSentEventClientOptions options) =>
        new ServerSentEventDestination(Url, Username, Password,
                KeepAlive ?? options.KeepAlive ?? default,
                TcpKeepAliveTime ?? options.TcpKeepAliveTime,
                TcpKeepAliveInterval ?? options.TcpKeepAliveInterval,
                TcpKeepAliveRetryCount ?? options.TcpKeepAliveRetryCount,
                HttpKeepAlivePingDelay ?? options.HttpKeepAlivePingDelay,
                HttpKeepAlivePingTimeout ?? options.HttpKeepAlivePingTimeout,
                HttpKeepAlivePingPolicy ?? options.HttpKeepAlivePingPolicy,
                SseKeepAliveDuration ?? options.SseKeepAliveDuration,
                ReconnectDelay ?? options.ReconnectDelay,
                LogEventBody ?? options.LogEventBody) { ClientName = (ClientName ?? options.ClientName) };
}
