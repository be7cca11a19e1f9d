/*
 * Queries DNS servers over TCP, UDP or multicast from the machine's local interface addresses and
 * gathers the replies as typed records, service URLs or endpoints. Each public method goes through
 * the untyped GetResponsesAsync, which pairs local addresses with remote endpoints, builds one
 * request per pair and runs each pair's socket, send and read path concurrently. A zero duration
 * keeps only the first pair that succeeds and cancels the rest, while a non-zero duration waits
 * for all pairs and collects every reply each one reads before its timer ends. An optional
 * callback then post-processes each reply, storing its result in the response's Tag. The log
 * context's LocalEndpoint and RemoteEndpoint values are set as sockets are created, so later log
 * lines carry them.
 */
namespace Platform.Dns.Client.Services
{
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Platform.Dns.Enums;
    using Models;
    using Options;
    using Platform.Logging;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>
    /// Registered as a singleton, so one instance serves all concurrent queries; options are read
    /// through the monitor on each query, so a change to the servers or the timeout applies to the
    /// next query.
    /// </summary>
    [Platform.DependencyInjection.Singleton(typeof(IDnsClient))]
    internal class DnsClient : IDnsClient
    {
        private int IdCounter;

        private readonly ILogger Logger;

        /// <summary>
        /// Supplies Servers, which are parsed as endpoints when requests are routed, and
        /// RequestTimeout, which limits single-reply reads.
        /// </summary>
        private readonly IOptionsMonitor<DnsClientOptions> OptionsMonitor;

        public DnsClient(ILogger<DnsClient> logger, IOptionsMonitor<DnsClientOptions> options)
        {
            Logger = logger;
            OptionsMonitor = options;
        }

        /// <summary>
        /// Returns a stream socket already connected to the server, bound to the local address so
        /// the query leaves through that interface. On any failure the socket is disposed and the
        /// exception rethrown after logging, so callers never receive a half-built socket.
        /// </summary>
        private async Task<Socket> ConnectTcpAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            Platform.Logging.LoggerContext.Set("LocalEndpoint", $"tcp:{local}", default);
            Platform.Logging.LoggerContext.Set("RemoteEndpoint", $"tcp:{server}", default);

            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);

                // Port 0 lets the operating system pick an ephemeral port; the log context is
                // updated with the chosen port right after.
                socket.Bind(new IPEndPoint(local, 0));

                Platform.Logging.LoggerContext.Set("LocalEndpoint", $"tcp:{socket.LocalEndPoint}", default);

                await socket.ConnectAsync(server);

                return socket;
            }
            catch (Exception exception)
            {
                socket.Dispose();

                Logger?.Warning(exception, "Dns Client Tcp Connection failed");

                throw;
            }
        }

        /// <summary>
        /// Unlike TCP there is no connect step: the socket is only bound, and the server endpoint
        /// is given on each send. The result is already complete because nothing is awaited.
        /// </summary>
        private Task<Socket> ConnectUdpAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            Platform.Logging.LoggerContext.Set("LocalEndpoint", $"udp:{local}", default);
            Platform.Logging.LoggerContext.Set("RemoteEndpoint", $"udp:{server}", default);

            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);

                socket.Bind(new IPEndPoint(local, 0));

                Platform.Logging.LoggerContext.Set("LocalEndpoint", $"udp:{socket.LocalEndPoint}", default);

                return Task.FromResult(socket);
            }
            catch (Exception exception)
            {
                socket.Dispose();

                Logger?.Warning(exception, $"Dns Client Udp Connection from {local} to {server} failed");

                throw;
            }
        }

        /// <summary>
        /// Set up like the UDP socket and bound to the local unicast address; the remote passed in
        /// is the multicast group endpoint chosen in GetRequestEndpoints and is only used for
        /// sending and logging.
        /// </summary>
        private Task<Socket> ConnectMulticastAsync(IPAddress local, IPEndPoint server, CancellationToken cancellationToken)
        {
            var socket = new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            Platform.Logging.LoggerContext.Set("LocalEndpoint", $"mc:{local}", default);
            Platform.Logging.LoggerContext.Set("RemoteEndpoint", $"mc:{server}", default);

            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);

                socket.Bind(new IPEndPoint(local, 0));

                Platform.Logging.LoggerContext.Set("LocalEndpoint", $"mc:{socket.LocalEndPoint}", default);

                return Task.FromResult(socket);
            }
            catch (Exception exception)
            {
                socket.Dispose();

                Logger?.Warning(exception, $"mDns Client Connection from {local} failed");

                throw;
            }
        }

        /// <summary>
        /// Any protocol value other than the three handled here throws before a socket is created.
        /// </summary>
        private async Task<Socket> ConnectSocketAsync(IPAddress local, IPEndPoint remote, DnsProtocol protocol, CancellationToken cancellationToken)
        {
            switch (protocol)
            {
                case DnsProtocol.Tcp:
                    {
                        return await ConnectTcpAsync(local, remote, cancellationToken);
                    }
                case DnsProtocol.Udp:
                    {
                        return await ConnectUdpAsync(local, remote, cancellationToken);
                    }
                case DnsProtocol.Multicast:
                    {
                        return await ConnectMulticastAsync(local, remote, cancellationToken);
                    }
                default:
                    {
                        throw new Exception("Dns Client invalid protocol");
                    }
            }
        }

        /// <summary>
        /// Reads until a matching reply arrives or the read yields nothing. For non-multicast
        /// requests a matching reply with an error code is still returned, so callers can see that
        /// code; only multicast keeps waiting. RemoteEndpoint is taken from the read, not from the
        /// request target, so for multicast it names the responder rather than the group.
        /// </summary>
        private async Task<DnsContext?> ReadResponseAsync(Socket socket, Messages.DnsMessage request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            (IPEndPoint server, Messages.DnsMessage? response) results;

            // Replies that are not responses or carry another message id are skipped, as are
            // matching multicast replies with an error code, so a multicast socket can keep
            // listening for a good answer; a null read ends the loop with no result.
            while (true)
            {
                results = await DnsTools.ReadDnsMessageFromAsync(socket, timeout, Logger, cancellationToken);

                if (results.response == null)
                {
                    return null;
                }

                if (results.response.IsReponse && results.response.Id == request.Id)
                {
                    if (results.response.ResponseCode == ResponseCode.NoError)
                    {
                        break;
                    }
                    else
                    {
                        Logger.Warning($"Dns Client request {request.Id} recevied failure response code {results.response.ResponseCode}");

                        if (request.Protocol != DnsProtocol.Multicast)
                        {
                            break;
                        }
                    }
                }
            }

            // Past the loop the response cannot be null, because every null read returns early.
            if (results.response.Answers != null)
            {
                foreach (var answer in results.response.Answers)
                {
                    Logger?.Debug($"Dns Client Answer {request.Id} {answer}");
                }
            }

            if (results.response.Additionals != null)
            {
                foreach (var addition in results.response.Additionals)
                {
                    Logger?.Debug($"Dns Client Addition {request.Id} {addition}");
                }
            }

            return new DnsContext()
            {
                Request = request,
                Response = results.response,
                LocalEndpoint = (IPEndPoint)socket.LocalEndPoint!,
                RemoteEndpoint = results.server
            };
        }

        /// <summary>
        /// Sends the request once, then reads. A zero duration means a single reply limited by the
        /// configured RequestTimeout, which is infinite when that option yields none. A non-zero
        /// duration keeps reading with no per-read timeout until a timer of that length fires. For
        /// example, with two seconds and three multicast replies in that time, three contexts are
        /// collected, and then the timer cancels the fourth read.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> GetResponseAsync(Socket socket, IPEndPoint remote, Messages.DnsMessage request, TimeSpan duration, CancellationToken cancellationToken)
        {
            await DnsTools.SendDnsMessageToAsync(socket, request, remote, cancellationToken);

            if (duration.TotalMilliseconds == 0)
            {
                var timeout = OptionsMonitor.CurrentValue.RequestTimeout.ToTimeSpan(Timeout.InfiniteTimeSpan);

                return (await ReadResponseAsync(socket, request, timeout, cancellationToken)).AsList();
            }
            else
            {
                using (var timer = new CancellationTokenSource(duration))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token))
                {
                    var results = new List<DnsContext>();

                    try
                    {
                        while (true)
                        {
                            var context = await ReadResponseAsync(socket, request, Timeout.InfiniteTimeSpan, linked.Token);

                            if (context == null)
                            {
                                return results;
                            }

                            results.Add(context);
                        }
                    }
                    catch (Exception)
                    {
                        // Cancellation caused only by the duration timer is the normal end of
                        // collection and returns what was gathered. Cancellation by the caller, or
                        // any other failure, propagates.
                        if (!cancellationToken.IsCancellationRequested && timer.IsCancellationRequested)
                        {
                            return results;
                        }

                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Owns the socket for the whole exchange: the using block disposes it whether reading
        /// returns or throws, so a socket never outlives one request.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> GetResponseAsync(IPAddress local, IPEndPoint remote, Messages.DnsMessage request, TimeSpan duration, CancellationToken cancellationToken)
        {
            using (var socket = await ConnectSocketAsync(local, remote, request.Protocol, cancellationToken))
            {
                // Overwrites the protocol-prefixed values set while connecting with plain endpoint
                // strings.
                Platform.Logging.LoggerContext.Set("LocalEndpoint", $"{socket.LocalEndPoint}", default);
                Platform.Logging.LoggerContext.Set("RemoteEndpoint", $"{remote}", default);

                foreach (var question in request.Questions!)
                {
                    Logger?.Debug($"Dns Client Question {request.Id} {question.Type} {question.Name}");
                }

                return await GetResponseAsync(socket, remote, request, duration, cancellationToken);
            }
        }

        /// <summary>
        /// The done source lets WhenAnyAsync cancel the losing pairs through the linked token
        /// without cancelling the caller's token. The callback failures are swallowed unless the
        /// caller cancelled, so the responses are returned anyway. A response whose callback failed
        /// keeps a null Tag.
        /// </summary>
        private async Task<IEnumerable<Messages.DnsMessage>> GetResponsesAsync(DnsRecordType type, string name, DnsProtocol protocol, TimeSpan duration, ResponseCallback? callback, CancellationToken cancellationToken)
        {
            var groups = GetRequestEndpoints(protocol);

            var done = new CancellationTokenSource();

            try
            {
                using (var link = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, done.Token))
                {
                    // Each pair gets its own request, with its own random id and the domain suffix
                    // of its own interface. For example, two local addresses each mapped to two
                    // servers give four tasks and four requests.
                    var tasks = groups.SelectMany(a => a.Value.Select(b => GetResponseAsync(a.Key, b, CreateRequest(a.Key, protocol, type, name), duration, link.Token))).ToList();

                    var contexts = duration != TimeSpan.Zero ? 
                        await WhenAllAsync(tasks, cancellationToken) : 
                        await WhenAnyAsync(tasks, done, cancellationToken);

                    try
                    {
                        await Task.WhenAll(contexts.Select(c => callback!(c, cancellationToken)).ToList());
                    }
                    catch (Exception)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    return contexts.Select(c => c.Response!);
                }
            }
            finally
            {
                done.Dispose();
            }
        }

        /// <summary>
        /// Waits for every task, ignoring failures unless the caller cancelled. The result flattens
        /// the contexts of the tasks that succeeded: with three tasks of which one faulted, the
        /// other two tasks' contexts are returned.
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

            return tasks.Where(t => t.IsCompletedSuccessfully).SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Takes tasks in completion order and returns the first one that succeeds, even if it
        /// holds no contexts. After a success, done is cancelled so the remaining linked tasks
        /// stop, and their outcomes are awaited and ignored. Trace with tasks A, B and C: B faults
        /// first, is removed and the loop continues; A then succeeds, C is cancelled and awaited,
        /// and A's contexts are returned. If every task fails, the last exception is wrapped.
        /// </summary>
        private async Task<IEnumerable<DnsContext>> WhenAnyAsync(IList<Task<IEnumerable<DnsContext>>> tasks, CancellationTokenSource done, CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    var task = await Task.WhenAny(tasks.ToList());

                    // Removing the task before awaiting it means the catch below sees only the
                    // tasks still pending, which decides between trying again and giving up.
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
                catch (Exception exception)
                {
                    if (tasks.Any())
                    {
                        continue;
                    }

                    throw new Exception("Dns Client Query failed", exception);
                }
            }
        }

        /// <summary>
        /// Maps each usable local address to the endpoints it should query. When servers are
        /// configured, interfaces are listed as for UDP whatever the protocol. Each local address
        /// is paired only with servers of its address family and the same loopback scope, so a
        /// loopback IPv4 server is queried only from a loopback IPv4 address. A malformed server
        /// string makes IPEndPoint.Parse throw, failing the query.
        /// </summary>
        private Dictionary<IPAddress, IPEndPoint[]> GetRequestEndpoints(DnsProtocol protocol)
        {
            var groups = new Dictionary<IPAddress, IPEndPoint[]>();
            var servers = OptionsMonitor.CurrentValue.Servers.Select(IPEndPoint.Parse).ToArray();

            foreach (var address in DnsTools.GetNetworInterfaceAddresses(servers.Any() ? DnsProtocol.Udp : protocol))
            {
                if (servers.Any())
                {
                    // Configured servers are asked from the local addresses of their family and
                    // scope (loopback or not).
                    var endpoints = servers.Where(s => s.AddressFamily == address.AddressFamily && IPAddress.IsLoopback(s.Address) == IPAddress.IsLoopback(address)).ToArray();

                    if (endpoints.Any())
                    {
                        groups[address] = endpoints;
                    }
                }
                else if (protocol == DnsProtocol.Multicast)
                {
                    // Multicast endpoins only support mDNS on port 5353
                    groups[address] = new IPEndPoint(DnsTools.GetMulticastAddress(address.AddressFamily), DnsTools.MulticastPort).AsArray();
                }
                else
                {
                    // Local addresses whose interface reports no DNS servers get no entry and are
                    // not queried.
                    var dnsAddresses = address.GetNetworkInterface().GetIPProperties()?.DnsAddresses;

                    if (dnsAddresses != null && dnsAddresses.Count > 0)
                    {
                        groups[address] = dnsAddresses.Select(a => new IPEndPoint(a, DnsTools.ServerPort)).ToArray();
                    }
                }
            }

            // Throws when no local address got an entry, so callers never start a query with no
            // tasks.
            if (!groups.Any())
            {
                throw new Exception("Dns Client no available network interfaces");
            }

            return groups;
        }

        /// <summary>
        /// Appends the interface's domain name when the name has a single label, or when its last
        /// label starts with an underscore. So "printer" becomes "printer.&lt;domain&gt;",
        /// "_http._tcp" becomes "_http._tcp.&lt;domain&gt;", and a multi-label name such as
        /// "host.zone" is sent unchanged.
        /// </summary>
        private Messages.DnsMessage CreateRequest(IPAddress local, DnsProtocol protocol, DnsRecordType type, string name)
        {
            var domain = DnsTools.GetDomainName(local.GetNetworkInterface(), protocol);
            var qname = name;

            if (qname.Split(".").LastOrDefault()?.StartsWith("_") == true || qname.Split(".").Length == 1)
            {
                qname += "." + domain;
            }

            return new Messages.DnsMessage()
            {
                Id = RandomNumberGenerator.GetInt32(1, 0x10000),
                Operation = OperationCode.Query,
                Questions = new Messages.DnsQuestion()
                {
                    Name = qname,
                    Type = type,
                    Class = DnsRecordClass.IN
                }.AsList(),
                RecursionDesired = true,
                Protocol = protocol
            };
        }

        /// <summary>
        /// Runs the query without a callback and flattens the answers of every response. Answer
        /// records of any other type are dropped.
        /// </summary>
        private async Task<TRecord[]> GetResponsesAsync<TRecord>(DnsRecordType type, string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken) where TRecord : Messages.DnsRecord
        {
            return (await GetResponsesAsync(type, name, protocol, duration, null, cancellationToken)).SelectMany(r => r.Answers!.OfType<TRecord>()).ToArray();
        }

        /// <summary>
        /// Returns the records of the requested type from the response's additional section,
        /// without filtering them by name, when any are present. Otherwise it sends a follow-up
        /// query with the same protocol, from the same local address to the server that answered,
        /// and reads a single reply. From that reply it keeps only the answers whose name is like
        /// the one asked for. An error code is logged, but that reply's answers are still scanned.
        /// </summary>
        private async Task<IEnumerable<TRecord>> GetAdditionalRecordsAsync<TRecord>(DnsContext context, DnsRecordType type, string name, CancellationToken cancellationToken) where TRecord : Messages.DnsRecord
        {
            var results = context.Response!.Additionals!.OfType<TRecord>().ToList();

            if (results.Any())
            {
                return results;
            }

            var request = CreateRequest(context.LocalEndpoint!.Address!, context.Request!.Protocol, type, name);

            var contexts = await GetResponseAsync(context.LocalEndpoint!.Address, context.RemoteEndpoint!, request, TimeSpan.Zero, cancellationToken);

            foreach (var c in contexts)
            {
                if (c.Response!.ResponseCode != ResponseCode.NoError)
                {
                    Logger.Warning($"Dns {type} query for {name} failed with error {c.Response!.ResponseCode}");
                }

                var records = c.Response.Answers!.OfType<TRecord>().Where(a => a!.Name!.IsLike(name));

                results.AddRange(records!);
            }

            return results;
        }

        private string ParseSrvUrl(Messages.DnsRecordSRV service, IEnumerable<Messages.DnsRecord> additions)
        {
            var path = "";
            var scheme = "";

            foreach (var t in additions.OfType<Messages.DnsRecordTXT>()!.SelectMany(t => t.Text!))
            {
                if (t.StartsWith("scheme=", StringComparison.InvariantCultureIgnoreCase))
                {
                    // 7 and 5 are the lengths of the "scheme=" and "path=" prefixes.
                    scheme = t.Substring(7) + "://";
                }

                if (t.StartsWith("path=", StringComparison.InvariantCultureIgnoreCase))
                {
                    path = t.Substring(5);
                }
            }

            return $"{scheme}{service.Target}:{service.Port}{path}";
        }

        /// <summary>
        /// These typed lookups pass the duration through: zero returns the answers from the first
        /// pair that succeeds, while a positive value returns all answers gathered within it.
        /// </summary>
        public async Task<Messages.DnsRecordPTR[]> GetPtrAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await GetResponsesAsync<Messages.DnsRecordPTR>(DnsRecordType.PTR, name, protocol, duration, cancellationToken);
        }

        public async Task<Messages.DnsRecordSRV[]> GetSrvAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await GetResponsesAsync<Messages.DnsRecordSRV>(DnsRecordType.SRV, name, protocol, duration, cancellationToken);
        }

        public async Task<Messages.DnsRecordTXT[]> GetTxtAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await GetResponsesAsync<Messages.DnsRecordTXT>(DnsRecordType.TXT, name, protocol, duration, cancellationToken);
        }

        public async Task<Messages.DnsRecordA[]> GetAddress4Async(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await GetResponsesAsync<Messages.DnsRecordA>(DnsRecordType.A, name, protocol, duration, cancellationToken);
        }

        public async Task<Messages.DnsRecordAAAA[]> GetAddress6Async(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return await GetResponsesAsync<Messages.DnsRecordAAAA>(DnsRecordType.AAAA, name, protocol, duration, cancellationToken);
        }

        /// <summary>
        /// For each response, the callback picks the SRV answer with the lowest priority, then the
        /// lowest weight, and stores its URL in Tag. A response without SRV answers makes the
        /// callback throw, which GetResponsesAsync swallows, so the response is dropped by the Tag
        /// filter. Identical URLs from several interfaces or responders appear once.
        /// </summary>
        public async Task<IEnumerable<string>> ResolveServiceUrlsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return (await GetResponsesAsync(DnsRecordType.SRV, name, protocol, duration, async (context, cancellation) =>
            {
                var service = context.Response!.Answers!.OfType<Messages.DnsRecordSRV>()!.OrderBy(s => s.Priority).ThenBy(s => s.Weight).FirstOrDefault();

                var trecords = await GetAdditionalRecordsAsync<Messages.DnsRecordTXT>(context, DnsRecordType.TXT, service!.Name!, cancellation);

                context.Response!.Tag = ParseSrvUrl(service!, trecords);
            }, cancellationToken)).Where(r => r.Tag != null).Select(r => (string)r.Tag!).Distinct().ToList();
        }

        /// <summary>
        /// Walks every SRV answer in priority and weight order and turns its target's IPv4 A
        /// records into endpoints on the SRV port. The TXT and A records come from the additional
        /// section, or from a follow-up query when that section has none.
        /// </summary>
        public async Task<IEnumerable<IPEndPoint>> ResolveServiceEndpointsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken)
        {
            return (await GetResponsesAsync(DnsRecordType.SRV, name, protocol, duration, async (context, cancellation) =>
            {
                var endpoints = new List<IPEndPoint>();

                foreach (var service in context.Response!.Answers!.OfType<Messages.DnsRecordSRV>()!.OrderBy(s => s.Priority).ThenBy(s => s.Weight))
                {
                    var trecords = await GetAdditionalRecordsAsync<Messages.DnsRecordTXT>(context, DnsRecordType.TXT, service.Name!, cancellationToken);

                    var records = await GetAdditionalRecordsAsync<Messages.DnsRecordA>(context, DnsRecordType.A, service.Target!, cancellationToken);

                    // A service is skipped when any of its TXT strings starts with "scheme=" and
                    // is not like "scheme=tcp". With no scheme entry, or "scheme=tcp", its
                    // endpoints are kept; "scheme=http" skips it.
                    if (!trecords.SelectMany(t => t.Text!).Any(t => t.StartsWith("scheme=", StringComparison.InvariantCultureIgnoreCase) && !t.IsLike("scheme=tcp")))
                    {
                        endpoints.AddRange(records!.Select(a => new IPEndPoint(IPAddress.Parse(a.Address!), service.Port)));
                    }
                }

                context.Response!.Tag = endpoints.ToArray();
            }, cancellationToken)).Where(r => r.Tag != null).SelectMany(r => (IPEndPoint[])r.Tag!).Distinct().ToList();
        }
    }
}
