using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.HttpSys;
#nullable enable

namespace Platform.Hosting
{
    /// <summary>
    /// Options class to configure HttpSys.
    /// </summary>
    public class HttpSysConfigOptions
    {
        /// <summary>
        /// Maximum number of concurrent I/O accepts.
        /// </summary>
        public int? MaxAccepts { get; set; }

        /// <summary>
        /// Maximum number of concurrent connections to accept.
        /// </summary>
        public long? MaxConnections { get; set; }

        /// <summary>
        /// The maximum allowed size of any request body. Default 30,000,000 (~28.6MB).
        /// </summary>
        public long? MaxRequestBodySize { get; set; }

        /// <summary>
        /// Maximum number of requests that will be queued for each endpoint. Default 1000.
        /// </summary>
        public long? RequestQueueLimit { get; set; }

        /// <summary>
        /// What type of request queue to use. Default <see cref="RequestQueueMode.Create"/>.
        /// </summary>
        public RequestQueueMode? RequestQueueMode { get; set; }

        /// <summary>
        /// The name of the request queue. Used when <see cref="RequestQueueMode"/> is
        /// <see cref="RequestQueueMode.Create"/> (to name the newly created queue) or
        /// <see cref="RequestQueueMode.Attach"/> (to identify the existing queue to connect to).
        /// Not used for <see cref="RequestQueueMode.CreateOrAttach"/>.
        /// Leave null for an unnamed queue, e.g. for <see cref="RequestQueueMode.Create"/>
        /// this creates a queue that's only accessible using the returned handle.
        /// </summary>
        public string? RequestQueueName { get; set; }

        /// <summary>
        /// Throw an exception instead of captures the async write exception and abort the request. Default false.
        /// </summary>
        public bool? ThrowWriteExceptions { get; set; }

        /// <summary>
        /// The URI prefixes that HttpSys will listen to.
        /// </summary>
        public string[]? UrlPrefixes { get; set; }

        /// <summary>
        /// The time allowed for draining the remaining request body on a keep-alive connection.
        /// </summary>
        public string TimeoutDrainEntityBody { get; set; }

        /// <summary>
        /// The time allowed for the request body to arrive.
        /// </summary>
        public string TimeoutEntityBody { get; set; }

        /// <summary>
        /// The time allowed to read the request headers.
        /// </summary>
        public string TimeoutHeaderWait { get; set; }

        /// <summary>
        /// The time allowed for the HTTP connection to remain idle before it is closed by HttpSys.
        /// This timeout applies after the request body has been received, and until the app begins to send the response.
        /// </summary>
        public string TimeoutIdleConnection { get; set; }

        /// <summary>
        /// The minimum response send rate in bytes per second. This is used to prevent certain
        /// types of DOS attack where a client may create a connection to the server but then never
        /// consume the response.
        /// </summary>
        public long? MinSendBytesPerSecond { get; set; }

        /// <summary>
        /// The minimum amount of time the server will keep a request queue alive after it has been disposed.
        /// This is useful for ensuring time for request queue removal to propagate to other servers that share the same queue.
        /// </summary>
        public string TimeoutRequestQueue { get; set; }
    }
}
