/*
 * Sends DNS queries over TCP, UDP or multicast from local interface addresses and turns the
 * replies into record arrays, service URLs or service endpoints. Every public lookup goes through
 * GetResponsesAsync. It maps each local address to its server endpoints, builds one request per
 * address and server pair, and runs all of them at once. With a zero duration, the first pair to
 * finish without error wins and the others are cancelled. Otherwise every pair listens until the
 * duration ends and all replies are merged. An optional callback can post-process each reply and
 * store its result in the response Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.Dns.Enums;
using Platform.Dns.Messages;
using Platform.Logging;
using Platform.DependencyInjection;

namespace Platform.Dns.Client
{
    [Singleton(typeof(IDnsClient))]
    public class DnsClient : IDnsClient
    {
        /// <summary>
        /// Last request id handed out. It is only changed through Interlocked.Increment in
        /// CreateRequest, so concurrent queries on the same instance get distinct ids.
        /// </summary>
        private int IdCounter;

        private readonly ILogger Logger;
        /// <summary>
        /// CurrentValue is read on each single-shot query, so a changed RequestTimeout applies to
        /// the next request without rebuilding the client.
        /// </summary>
        private readonly IOptionsMonitor<DnsClientOptions> OptionsMonitor;

        public DnsClient(ILogger<DnsClient> logger, IOptionsMonitor<DnsClientOptions> options)
        {
            Logger = logger;
            OptionsMonitor = options;
        }

        /// <summary>
        /// Binds the socket to the given local address so the query leaves through that interface,
        /// then connects to the server. On any failure the socket is disposed before the exception
        /// is rethrown, so callers never get a socket that was half set up.
        /// </summary>
        private async Task<Socket> ConnectTcpAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // The endpoints are written to the logging context before binding, so a failure log
            // already shows them. The local entry is rewritten after Bind with the real port.
            LoggerContext.Set("LocalEndpoint", $"tcp:{local}");
            LoggerContext.Set("RemoteEndpoint", $"tcp:{server}");
            try
            {
                // 30 seconds is passed to the socket option as 30000 milliseconds.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
                // Port 0 lets the operating system choose a free ephemeral port.
                socket.Bind(new IPEndPoint(local, 0));
                LoggerContext.Set("LocalEndpoint", $"tcp:{socket.LocalEndPoint}");
                await socket.ConnectAsync(server);
                return socket;
            }
            catch (Exception e)
            {
                socket.Dispose();
                this.Logger?.Warning(e, "Dns Client Tcp Connection failed");
                throw;
            }
        }

        /// <summary>
        /// A UDP socket is only bound, not connected, because each datagram is addressed when
        /// SendDnsMessageToAsync sends it. The work is synchronous, so a completed task is
        /// returned.
        /// </summary>
        private Task<Socket> ConnectUdpAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            LoggerContext.Set("LocalEndpoint", $"udp:{local}");
            LoggerContext.Set("RemoteEndpoint", $"udp:{server}");
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
                socket.Bind(new IPEndPoint(local, 0));
                LoggerContext.Set("LocalEndpoint", $"udp:{socket.LocalEndPoint}");
                return Task.FromResult(socket);
            }
            catch (Exception e)
            {
                socket.Dispose();
                this.Logger?.Warning(e, $"Dns Client Udp Connection from {local} to {server} failed");
                throw;
            }
        }

        /// <summary>
        /// Same steps as the UDP setup; only the log prefix and the warning text differ.
        /// </summary>
        private Task<Socket> ConnectMulticastAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            LoggerContext.Set("LocalEndpoint", $"mc:{local}");
            LoggerContext.Set("RemoteEndpoint", $"mc:{server}");
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
                socket.Bind(new IPEndPoint(local, 0));
                LoggerContext.Set("LocalEndpoint", $"mc:{socket.LocalEndPoint}");
                return Task.FromResult(socket);
            }
            catch (Exception e)
            {
                socket.Dispose();
                this.Logger?.Warning(e, $"mDns Client Connection from {local} failed");
                throw;
            }
        }

        private async Task<Socket> ConnectSocketAsync(IPAddress local, IPEndPoint remote, DnsProtocol protocol, CancellationToken cancellationToken)
        {
            switch (protocol)
            {
                case DnsProtocol.Tcp:
                    return await ConnectTcpAsync(local, remote, cancellationToken);
                case DnsProtocol.Udp:
                    return await ConnectUdpAsync(local, remote, cancellationToken);
                case DnsProtocol.Multicast:
                    return await ConnectMulticastAsync(local, remote, cancellationToken);
                default:
                    // Any DnsProtocol value other than the three handled cases ends here.
                    throw new Exception("Dns Client invalid protocol");
            }
        }

        /// <summary>
        /// Reads messages until one is a response whose id matches the request. Queries and replies
        /// to other ids on the same socket are skipped. A null message from DnsTools ends the read
        /// with a null result.
        /// </summary>
        private async Task<DnsContext?> ReadResponseAsync(Socket socket, DnsMessage request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            IPEndPoint endpoint;
            DnsMessage? message;
            while (true)
            {
                (endpoint, message) = await DnsTools.ReadDnsMessageFromAsync(socket, timeout, this.Logger, cancellationToken);
                if (message == null) { return default; }
                if (message.IsReponse && message.Id == request.Id)
                {
                    if (message.ResponseCode == ResponseCode.NoError)
                    {
                        break;
                    }
                    else
                    {
                        // A matching multicast reply with an error code is logged and skipped
                        // rather than returned, so a later good reply on the same socket can still win.
                        this.Logger.Warning($"Dns Client request {request.Id} recevied failure response code {message.ResponseCode}");
                        // For TCP and UDP the error reply is returned as it is, so callers must
                        // check ResponseCode themselves.
                        if (request.Protocol != DnsProtocol.Multicast) { break; }
                    }
                }
            }
            if (message.Answers != null)
            {
                foreach (var r in message.Answers)
                {
                    this.Logger?.Debug($"Dns Client Answer {request.Id} {r}");
                }
            }
            if (message.Additionals != null)
            {
                foreach (var r in message.Additionals)
                {
                    this.Logger?.Debug($"Dns Client Addition {request.Id} {r}");
                }
            }
            // RemoteEndpoint is the sender of the reply, not the address that was queried. For
            // multicast this is the host that answered, which GetAdditionalRecordsAsync later
            // queries directly.
            return new DnsContext
            {
                Request = request,
                Response = message,
                LocalEndpoint = (IPEndPoint)socket.LocalEndPoint!,
                RemoteEndpoint = endpoint,
            };
        }

        /// <summary>
        /// Sends the request once and then reads replies on the same socket. A zero duration reads
        /// one reply; a positive duration collects every reply until it runs out.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> GetResponseAsync(Socket socket, IPEndPoint remote, DnsMessage request, TimeSpan duration, CancellationToken cancellationToken)
        {
            await DnsTools.SendDnsMessageToAsync(socket, request, remote, cancellationToken);
            if (duration.TotalMilliseconds == 0)
            {
                // The configured RequestTimeout bounds this single read, with InfiniteTimeSpan
                // passed to ToTimeSpan as the fallback.
                var timeout = this.OptionsMonitor.CurrentValue.RequestTimeout.ToTimeSpan(Timeout.InfiniteTimeSpan);
                return (await ReadResponseAsync(socket, request, timeout, cancellationToken)).AsList();
            }
            else
            {
                // Each read gets an infinite per-read timeout, so the loop ends only when the
                // duration timer fires, the caller cancels, or a read returns null.
                using var timer = new CancellationTokenSource(duration);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token);
                var results = new List<DnsContext>();
                try
                {
                    while (true)
                    {
                        var response = await ReadResponseAsync(socket, request, Timeout.InfiniteTimeSpan, linked.Token);
                        if (response == null) { return results; }
                        results.Add(response);
                    }
                }
                catch (Exception)
                {
                    // A timer expiry is the normal end of collection. For example, with a 2-second
                    // duration and replies at 0.1, 0.5 and 1.2 seconds, the read is cancelled at 2
                    // seconds and all three replies are returned. A caller cancellation or any
                    // other error is rethrown.
                    if (!cancellationToken.IsCancellationRequested && timer.IsCancellationRequested)
                    {
                        return results;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// The socket is declared with using, so this method awaits the inner exchange instead of
        /// returning its task. Otherwise the socket would be disposed before the replies were read.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> GetResponseAsync(IPAddress local, IPEndPoint remote, DnsMessage request, TimeSpan duration, CancellationToken cancellationToken)
        {
            using var socket = await ConnectSocketAsync(local, remote, request.Protocol, cancellationToken);
            LoggerContext.Set("LocalEndpoint", $"{socket.LocalEndPoint}");
            LoggerContext.Set("RemoteEndpoint", $"{remote}");
            foreach (var q in request.Questions)
            {
                this.Logger?.Debug($"Dns Client Question {request.Id} {q.Type} {q.Name}");
            }
            return await GetResponseAsync(socket, remote, request, duration, cancellationToken);
        }

        /// <summary>
        /// done lets WhenAnyAsync cancel the losing queries. Linking it with the caller's token
        /// means either source stops every query task.
        /// </summary>
        private async Task<IEnumerable<DnsMessage>> GetResponsesAsync(DnsRecordType type, string name, DnsProtocol protocol, TimeSpan duration, ResponseCallback? callback, CancellationToken cancellationToken)
        {
            var local = this.GetRequestEndpoints(protocol);
            using var done = new CancellationTokenSource();
            using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, done.Token);
            // Creates one task per local address and server endpoint, each with its own request
            // and fresh id. For example, two interfaces with two DNS servers each give four tasks.
            // ToList starts them all at once.
            var tasks = local.
                SelectMany(a => a.Value.Select(b => this.GetResponseAsync(a.Key, b, this.CreateRequest(a.Key, protocol, type, name), duration, link.Token))).
                ToList();
            var contexts = (duration != TimeSpan.Zero
                ? await this.WhenAllAsync(tasks, cancellationToken)
                : await this.WhenAnyAsync(tasks, done, cancellationToken));
            try
            {
                // The callbacks run concurrently over all contexts. A failure in them is swallowed
                // unless the caller has cancelled, so the responses are still returned.
                await Task.WhenAll(contexts.Select(c => callback!(c, cancellationToken)).ToList());
            }
            catch (Exception)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            return contexts.Select(c => c.Response);
        }

        /// <summary>
        /// Waits for every query to finish. Failed queries are dropped unless the caller cancelled,
        /// and the results of the successful ones are flattened into one list. The caller passes a
        /// materialised list, so the second enumeration sees the same tasks.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> WhenAllAsync(IEnumerable<Task<IEnumerable<DnsContext>>> tasks, CancellationToken cancellationToken)
        {
            try
            {
                await Task.WhenAll(tasks.ToList());
            }
            catch (Exception)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var results = tasks.Where(t => t.IsCompletedSuccessfully).SelectMany(t => t.Result).ToList();
            return results;
        }

        /// <summary>
        /// Mutates the given list: each finished task is removed before its result is awaited.
        /// After the first success, done is cancelled and the remaining tasks are awaited with
        /// their errors ignored, so their sockets close before this method returns.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> WhenAnyAsync(IList<Task<IEnumerable<DnsContext>>> tasks, CancellationTokenSource done, CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    var task = await Task.WhenAny(tasks.ToList());
                    tasks.Remove(task);
                    var response = await task;
                    try
                    {
                        done.Cancel();
                        await Task.WhenAll(tasks);
                    }
                    catch (Exception)
                    {
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    return response;
                }
                catch (Exception e)
                {
                    // The failed task has already been removed. If others remain, the loop waits
                    // for the next one; once none are left, the last failure is wrapped and
                    // thrown.
                    if (tasks.Any()) { continue; }
                    throw new Exception("Dns Client Query failed", e);
                }
            }
        }

        /// <summary>
        /// For multicast, every qualifying local address maps to its family's multicast group on
        /// port 5353. Otherwise it maps to its interface's DNS servers on port 53, and addresses
        /// whose interface lists no DNS server are left out. An empty map throws.
        /// </summary>
        private Dictionary<IPAddress, IPEndPoint[]> GetRequestEndpoints(DnsProtocol protocol)
        {
            var local = new Dictionary<IPAddress, IPEndPoint[]>();
            foreach (var a in DnsTools.GetNetworInterfaceAddresses(protocol))
            {
                if (protocol == DnsProtocol.Multicast)
                {
                    local[a] = new IPEndPoint(DnsTools.GetMulticastAddress(a.AddressFamily), 5353).AsArray();
                }
                else
                {
                    var addresses = a.GetNetworkInterface().GetIPProperties()?.DnsAddresses;
                    if (addresses != null && addresses.Count > 0)
                    {
                        // The lambda's a is the DNS server address, not the local address from the
                        // loop.
                        local[a] = addresses.Select(a => new IPEndPoint(a, 53)).ToArray();
                    }
                }
            }
            if (!local.Any()) { throw new Exception("Dns Client no available network interfaces"); }
            return local;
        }

        /// <summary>
        /// Single-label names, and names whose last label starts with an underscore, get the
        /// interface's domain appended. For example, "printer" becomes "printer.{domain}" and
        /// "_http._tcp" becomes "_http._tcp.{domain}", but "host.example.org" stays unchanged.
        /// </summary>
        private DnsMessage CreateRequest(IPAddress local, DnsProtocol protocol, DnsRecordType type, string name)
        {
            var domain = DnsTools.GetDomainName(local.GetNetworkInterface(), protocol);
            var uri = name;
            if ((uri.Split(".").LastOrDefault()?.StartsWith("_") ?? false) || uri.Split(".").Length == 1)
            {
                uri = $"{uri}.{domain}";
            }
            var request = new DnsMessage
            {
                Id = Interlocked.Increment(ref IdCounter),
                Operation = OperationCode.Query,
                Questions = new DnsQuestion { Name = uri, Type = type, Class = DnsRecordClass.IN }.AsList(),
                RecursionDesired = true,
                Protocol = protocol,
            };
            return request;
        }

        /// <summary>
        /// Flattens the answers of type T from every reply into one array. The null-forgiving
        /// operator on Answers assumes each returned reply carries an answer list.
        /// </summary>
        private async Task<T[]> GetResponsesAsync<T>(DnsRecordType type, string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
            where T : DnsRecord
        {
            return (await this.GetResponsesAsync(type, name, protocol, duration, default, cancellationToken)).SelectMany(r => r.Answers!.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Uses the records from the reply's additional section when it has any. Otherwise it sends
        /// a single-shot follow-up query from the same local address straight to the host that
        /// answered. Error replies are logged but still scanned, and only answers whose name IsLike
        /// the requested name are kept.
        /// </summary>
        private async Task<IEnumerable<T>> GetAdditionalRecordsAsync<T>(DnsContext context, DnsRecordType type, string name, CancellationToken cancellationToken)
            where T : DnsRecord
        {
            var results = context.Response.Additionals!.OfType<T>().ToList();
            if (results.Any()) { return results; }

            var request = this.CreateRequest(context.LocalEndpoint.Address, context.Request.Protocol, type, name);
            var responses = await this.GetResponseAsync(context.LocalEndpoint.Address, context.RemoteEndpoint, request, TimeSpan.Zero, cancellationToken);

            foreach (var r in responses)
            {
                if (r.Response.ResponseCode != ResponseCode.NoError)
                {
                    this.Logger.Warning($"Dns {type} query for {name} failed with error {r.Response.ResponseCode}");
                }

                var records = r.Response.Answers!.OfType<T>().Where(a => a.Name.IsLike(name));

                results.AddRange(records);
            }
            return results;
        }

        private string ParseSrvUrl(DnsRecordSRV service, IEnumerable<DnsRecord> additions)
        {
            var path = "";
            var scheme = "";
            foreach (var s in additions.OfType<DnsRecordTXT>().SelectMany(t => t.Text))
            {
                if (s.StartsWith("scheme=", StringComparison.InvariantCultureIgnoreCase))
                {
                    // 7 is the length of "scheme=", and 5 below is the length of "path=".
                    scheme = s.Substring(7) + "://";
                }
                if (s.StartsWith("path=", StringComparison.InvariantCultureIgnoreCase))
                {
                    path = s.Substring(5);
                }
            }
            return $"{scheme}{service.Target}:{service.Port}{path}";
        }

        /// <summary>
        /// The public lookups each fix a record type and pass on the duration: zero means the first
        /// successful reply wins, and a positive value collects replies from every server for that
        /// long.
        /// </summary>
        public async Task<DnsRecordPTR[]> GetPtrAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await this.GetResponsesAsync<DnsRecordPTR>(DnsRecordType.PTR, name, protocol, duration, cancellationToken);
        }

        public async Task<DnsRecordSRV[]> GetSrvAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await this.GetResponsesAsync<DnsRecordSRV>(DnsRecordType.SRV, name, protocol, duration, cancellationToken);
        }

        public async Task<DnsRecordTXT[]> GetTxtAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await this.GetResponsesAsync<DnsRecordTXT>(DnsRecordType.TXT, name, protocol, duration, cancellationToken);
        }

        public async Task<DnsRecordA[]> GetAddress4Async(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await this.GetResponsesAsync<DnsRecordA>(DnsRecordType.A, name, protocol, duration, cancellationToken);
        }

        public async Task<DnsRecordAAAA[]> GetAddress6Async(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await this.GetResponsesAsync<DnsRecordAAAA>(DnsRecordType.AAAA, name, protocol, duration, cancellationToken);
        }

        /// <summary>
        /// For each reply, picks the SRV record with the lowest priority and weight, looks up its
        /// TXT records, and stores the URL in Tag. Replies with no SRV keep a null Tag and are
        /// dropped by OfType.
        /// </summary>
        public async Task<IEnumerable<string>> ResolveServiceUrlsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            var responses = await this.GetResponsesAsync(DnsRecordType.SRV, name, protocol, duration, async (DnsContext context, CancellationToken cancellation) =>
            {
                // Priority decides the order and weight only breaks ties.
                var service = context.Response.Answers!.OfType<DnsRecordSRV>().OrderBy(s => s.Priority).ThenBy(s => s.Weight).FirstOrDefault();
                if (service == null) { return; }
                var records = await this.GetAdditionalRecordsAsync<DnsRecordTXT>(context, DnsRecordType.TXT, service.Name, cancellation);
                context.Response.Tag = this.ParseSrvUrl(service, records);
            }, cancellationToken);
            return responses.Select(r => r.Tag).OfType<string>().Distinct().ToList();
        }

        /// <summary>
        /// Walks every SRV record in priority order and turns the target's A records into IPv4
        /// endpoints on the SRV port. A service is skipped when one of its TXT strings starts with
        /// "scheme=" and is not like "scheme=tcp". For example, "scheme=http" excludes it, while a
        /// missing scheme keeps it.
        /// </summary>
        public async Task<IEnumerable<IPEndPoint>> ResolveServiceEndpointsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            var responses = await this.GetResponsesAsync(DnsRecordType.SRV, name, protocol, duration, async (DnsContext context, CancellationToken cancellation) =>
            {
                var endpoints = new List<IPEndPoint>();
                var services = context.Response.Answers!.OfType<DnsRecordSRV>().OrderBy(s => s.Priority).ThenBy(s => s.Weight);

                foreach (var service in services)
                {
                    var trecords = await this.GetAdditionalRecordsAsync<DnsRecordTXT>(context, DnsRecordType.TXT, service.Name, cancellationToken);
                    var records = await this.GetAdditionalRecordsAsync<DnsRecordA>(context, DnsRecordType.A, service.Target, cancellationToken);
                    if (!trecords.SelectMany(t => t.Text).Any(t => t.StartsWith("scheme=", StringComparison.InvariantCultureIgnoreCase) && !t.IsLike("scheme=tcp")))
                    {
                        endpoints.AddRange(records.Select(a => new IPEndPoint(IPAddress.Parse(a.Address), service.Port)));
                    }
                }
                context.Response.Tag = endpoints.ToArray();
            }, cancellationToken);
            // Replies whose callback never set Tag count as empty, and duplicate endpoints from
            // different replies are merged.
            return responses.SelectMany(r => (IPEndPoint[]?)r.Tag ?? Array.Empty<IPEndPoint>()).Distinct().ToList();
        }
    }
}
