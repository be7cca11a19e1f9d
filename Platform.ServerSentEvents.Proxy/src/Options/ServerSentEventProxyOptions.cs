/*
 * Holds the proxy settings, normally bound from configuration. ProxyListenPath selects which
 * incoming connections are proxied. The other properties describe the upstream SSE endpoint, its
 * credentials, keep-alive behaviour and reconnect delay. ToDestination packs only the upstream
 * settings into a ServerSentEventDestination; the listen path stays here and is read directly by
 * the background task. Durations are kept as strings and handed on unparsed, and nullable members
 * stay null when configuration leaves them unset.
 */
using Platform.ServerSentEvents.Models;
using Platform.ServerSentEvents.Options;
using System;
using System.Net.Http;

namespace Platform.ServerSentEvents.Proxy.Options
{
    public class ServerSentEventProxyOptions
    {
        /// <summary>
        /// When null or empty, every incoming connection is proxied; otherwise surrounding slashes
        /// are trimmed and the value is matched as a leading path segment.
        /// </summary>
        public String ProxyListenPath { get; set; }

        /// <summary>
        /// Default used when configuration gives no target URL, including when the whole options
        /// object is created fresh.
        /// </summary>
        public String ProxyTargetUrl { get; set; } = "http://localhost/api/v1/events";

        public String ProxyTargetUsername { get; set; }

        public String ProxyTargetPassword { get; set; }


        public KeepAliveMethod? KeepAlive { get; set; }

        public String TcpKeepAliveTime { get; set; }

        public String TcpKeepAliveInterval { get; set; }

        public Int32? TcpKeepAliveRetryCount { get; set; }

        public String HttpKeepAlivePingDelay { get; set; }

        public String HttpKeepAlivePingTimeout { get; set; }

        public HttpKeepAlivePingPolicy? HttpKeepAlivePingPolicy { get; set; }

        public String SseKeepAliveDuration { get; set; }

        public String ReconnectDelay { get; set; }

        /// <summary>
        /// Builds a new destination on every call; the background task calls it once per registered
        /// connection and reuses that destination on later updates of the same connection.
        /// </summary>
        public ServerSentEventDestination ToDestination()
        {
            return new ServerSentEventDestination(ProxyTargetUrl,
                                                  ProxyTargetUsername,
                                                  ProxyTargetPassword,
                                                  KeepAlive,
                                                  TcpKeepAliveTime,
                                                  TcpKeepAliveInterval,
                                                  TcpKeepAliveRetryCount,
                                                  HttpKeepAlivePingDelay,
                                                  HttpKeepAlivePingTimeout,
                                                  HttpKeepAlivePingPolicy,
                                                  SseKeepAliveDuration,
                                                  ReconnectDelay);
        }
    }
}
