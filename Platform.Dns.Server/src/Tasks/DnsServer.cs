/*
 * Runs a DNS responder that listens on endpoints configured as "scheme:address:port" strings and
 * answers queries from configured record strings plus strings added at runtime. OnRunAsync turns
 * each address entry into one TCP, UDP or multicast listener task per bound address, expanding a
 * wildcard address into every interface address DnsTools reports for that protocol. Each listener
 * binds a socket, rebinds after ten seconds on failure, and feeds messages into RunReceiverAsync,
 * which calls CreateResponse and sends the reply. Responses are built by parsing record strings
 * with the listener's address, hostname and domain variables and matching them by type and
 * domain-qualified name. Changes to options, network availability or network addresses call
 * Restart.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using System.Net.NetworkInformation;
using Platform.Dns;
using Platform.Dns.Messages;
using Platform.Dns.Server.Options;
using Platform.Hosting;
using Platform.Logging;

namespace Platform.Dns.Server.Tasks;

/// <summary>
/// Dns Server Task
/// </summary>
public class DnsServer : RestartableBackgroundTask
{
    private readonly IOptionsMonitor<DnsServerOptions> OptionsMonitor;
    /// <summary>
    /// Raw record strings from AddRecord, parsed again on every request; locked because AddRecord
    /// can run on other threads while listeners read the list.
    /// </summary>
    private readonly List<string> DnsRecords;

    /// <summary>
    /// Initializes a new Dns server task instance.
    /// </summary>
    public DnsServer(IOptionsMonitor<DnsServerOptions> optionsMonitor)
    {
        OptionsMonitor = optionsMonitor;
        DnsRecords = new List<string>();
        // All three triggers below call Restart; they are subscribed once, when the task is
        // constructed.
        optionsMonitor.OnChange((o, s) =>
        {
            Logger.Information("Dns Server Restart because config changed");

            Restart();
        });
        NetworkChange.NetworkAvailabilityChanged += (s, e) =>
        {
            Logger.Information("Dns Server Restart because network availability changed");

            Restart();
        };
        NetworkChange.NetworkAddressChanged += (s, e) =>
        {
            Logger.Information("Dns Server Restart because network address changed");

            Restart();
        };
    }

    /// <summary>
    /// Adds a record to the server.
    /// </summary>
    public void AddRecord(String record)
    {
        // protect against external threads sharing the source
        lock (DnsRecords)
        {
            // CreateResponse rereads this list on each request, so a record added here is served
            // from the next query on; duplicate strings are not filtered.
            DnsRecords.Add(record);
        }
    }

    /// <inheritdoc/>
    protected override async Task OnRunAsync(CancellationToken cancellationToken)
    {
        var tasks = new List<Task>();
        foreach (var address in OptionsMonitor.CurrentValue.Addresses)
        {
            var addr = address.Split(':');
            var dnsProtocol = GetDnsProtocol(addr[0]);
            // Unknown schemes are skipped without logging.
            if (dnsProtocol == null)
                continue;

            var ipAddress = GetIpAddress(addr.Length > 1 ? addr[1] : "*");
            // IPAddress.None is GetIpAddress's failure marker, so an unparseable address skips the
            // entry.
            if (ipAddress.Equals(IPAddress.None))
                continue;

            // A port of 0 means each listener substitutes its protocol default, 53 for TCP and UDP
            // or 5353 for multicast.
            var port = GetIpPort(addr.Length > 2 ? addr[2] : "0");
            // The wildcard becomes one listener per interface address, giving each listener its
            // own "address" variable; IsValidRecord relies on this to keep A and AAAA records on
            // matching families.
            foreach (var iface in (ipAddress.Equals(IPAddress.Any) ? DnsTools.GetNetworInterfaceAddresses((DnsProtocol)dnsProtocol).ToArray() : new[] { ipAddress }))
                tasks.Add(CreateListenerTask((DnsProtocol)dnsProtocol, iface, port, cancellationToken));
        }

        // Listener loops end only by throwing, normally OperationCanceledException once the token
        // is cancelled, so this await ends with that cancellation or with a setup error such as a
        // failed domain lookup.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Matching is case-sensitive; "udp" and "ucp" both map to UDP, and null tells the caller to
    /// skip the entry.
    /// </summary>
    private DnsProtocol? GetDnsProtocol(string scheme)
    {
        switch (scheme)
        {
            case "tcp":
                return DnsProtocol.TCP;
            case "udp":
            case "ucp":
                return DnsProtocol.UDP;
            case "mc":
                return DnsProtocol.MULTICAST;
        }

        return null;
    }

    /// <summary>
    /// "*" yields Any, which triggers per-interface expansion; "localhost" matches in any case and
    /// yields the IPv4 loopback; None signals failure to the caller.
    /// </summary>
    private IPAddress GetIpAddress(string address)
    {
        if (address == "*")
            return IPAddress.Any;
        if (address.ToLower() == "localhost")
            return IPAddress.Loopback;
        if (IPAddress.TryParse(address, out var ip))
            return ip;

        return IPAddress.None;
    }

    private int GetIpPort(string port)
    {
        // Non-numeric text falls back to 0, the caller's marker for the protocol default.
        if (int.TryParse(port, out var p))
            return p;

        return 0;
    }

    private Task CreateListenerTask(DnsProtocol protocol, IPAddress address, int port, CancellationToken cancellationToken)
    {
        // One dictionary per listener, shared by every receiver and connection of that listener;
        // the listener method adds "domain" before it starts receiving.
        var variables = new Dictionary<string, string>();
        variables["address"] = address.ToString();
        if (string.IsNullOrEmpty(OptionsMonitor.CurrentValue.HostName))
            variables["hostname"] = Environment.MachineName;
        else
            variables["hostname"] = OptionsMonitor.CurrentValue.HostName;

        switch (protocol)
        {
            case DnsProtocol.UDP:
                return Task.Run(() => RunUdpListenerAsync(address, port, variables, cancellationToken));
            case DnsProtocol.TCP:
                return Task.Run(() => RunTcpListenerAsync(address, port, variables, cancellationToken));
            case DnsProtocol.MULTICAST:
                return Task.Run(() => RunMulticastListenerAsync(address, port, variables, cancellationToken));
            default:
                throw new ApplicationException($"Unknown Dns Server protocol");
        }
    }

    private async Task RunTcpListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        if (port == 0)
            port = 53;

        // Tags log entries written by this listener with its protocol, address and resolved port.
        LoggerContext.Set("LocalEndpoint", $"tcp:{address}:{port}");

        // The configured domain wins; otherwise the DNS suffix of the interface found for this
        // address is used. This runs outside the retry loop, so an exception here ends this
        // listener's task.
        if (String.IsNullOrEmpty(OptionsMonitor.CurrentValue.Domain))
            variables["domain"] = address.GetNetworkInterface().GetIPProperties().DnsSuffix;
        else
            variables["domain"] = OptionsMonitor.CurrentValue.Domain;

        // Any failure other than cancellation disposes the socket and rebinds after ten seconds;
        // cancellation is rethrown so the loop ends.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(address, port));
                    // Allows up to 10 pending connections before the operating system refuses new
                    // ones.
                    socket.Listen(10);
                    Logger.Information("Dns Server endpoint started");

                    while (true)
                    {
                        // The connection is handed off without being awaited so accepting
                        // continues at once; RunTcpReceiverAsync owns and disposes the accepted
                        // socket.
                        var acceptSocket = await socket.AcceptAsync(cancellationToken);

                        // run the accepted socket in a seperate task
                        var _ = Task.Run(() => RunTcpReceiverAsync(acceptSocket, variables, cancellationToken));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (!cancellationToken.IsCancellationRequested)
                    Logger.Warning(exception, "Dns Server endpoint Failed");

                // The delay observes the token, so cancellation during the wait throws out of the
                // method instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }

    private async Task RunUdpListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        if (port == 0)
            port = 53;

        LoggerContext.Set("LocalEndpoint", $"udp:{address}:{port}");

        if (String.IsNullOrEmpty(OptionsMonitor.CurrentValue.Domain))
            variables["domain"] = address.GetNetworkInterface().GetIPProperties().DnsSuffix;
        else
            variables["domain"] = OptionsMonitor.CurrentValue.Domain;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Bind(new IPEndPoint(address, port));
                    Logger.Information("Dns Server endpoint started");

                    // One socket serves every UDP client; this returns only when a read yields no
                    // message, after which the socket is disposed and rebound immediately with no
                    // delay.
                    await RunReceiverAsync(socket, DnsProtocol.UDP, variables, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (!cancellationToken.IsCancellationRequested)
                    Logger.Warning(exception, "Dns Server endpoint Failed");

                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }

    private async Task RunMulticastListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        // The multicast default port is 5353 and the domain is always "local", ignoring the
        // configured Domain.
        if (port == 0)
            port = 5353;
        variables["domain"] = "local";

        LoggerContext.Set("LocalEndpoint", $"mc:{address}:{port}");

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    var multicastAddress = DnsTools.GetMulticastAddress(address.AddressFamily);
                    // Binds to the local address and joins the multicast group DnsTools returns
                    // for the address family.
                    socket.BindMulticast(new IPEndPoint(address, port), multicastAddress, false);
                    Logger.Information("Dns Server endpoint started");
                    await RunReceiverAsync(socket, DnsProtocol.MULTICAST, variables, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (!cancellationToken.IsCancellationRequested)
                    Logger.Warning(exception, "Dns Server endpoint Failed");

                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }

    private async Task RunTcpReceiverAsync(Socket socket, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        try
        {
            // Tags this connection's log entries with the remote endpoint.
            LoggerContext.Set("Connection", $"tcp:{socket.RemoteEndPoint}");

            Logger.Information("Dns Server Connection started");

            await RunReceiverAsync(socket, DnsProtocol.TCP, variables, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            if (!cancellationToken.IsCancellationRequested)
                Logger.Warning(e, "Dns Server Connection failed");
        }
        finally
        {
            // The listener keeps no reference to the accepted socket, so it is disposed here
            // however the receive loop ends, including the swallowed cancellation.
            socket.Dispose();
        }
    }

    private async Task RunReceiverAsync(Socket socket, DnsProtocol protocol, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        while (true)
        {
            // A null message ends the loop: for TCP the caller then closes the connection, for UDP
            // and multicast the listener rebinds.
            var t = await socket.ReadDnsMessageFromAsync(Timeout.InfiniteTimeSpan, Logger, cancellationToken);
            if (t.Message == null)
                break;

            LoggerContext.Set("RemoteEndpoint", $"{t.EndPoint}");

            DnsMessage response;
            try
            {
                // A null response means the request was itself a response and gets no reply; an
                // exception, such as a record string that fails to parse, drops only this message.
                response = CreateResponse(t.Message, variables);
                if (response == null)
                    continue;
            }
            catch (Exception exception)
            {
                Logger?.Warning(exception, $"Dns Server Failed to process incoming message {t.Message.Id}");
                continue;
            }

            try
            {
                // TCP and UDP send every response, error codes included; multicast stays silent
                // unless the response succeeded and carries answers.
                switch (protocol)
                {
                    case DnsProtocol.TCP:
                        await socket.SendDnsMessageToAsync(response, t.EndPoint, cancellationToken);
                        break;
                    case DnsProtocol.UDP:
                        await socket.SendDnsMessageToAsync(response, t.EndPoint, cancellationToken);
                        break;
                    case DnsProtocol.MULTICAST:
                        // only respond to multicast requests that provide an answer
                        if (response.ResponseCode == ResponseCode.Success && response.Answers.Count > 0)
                            await socket.SendDnsMessageToAsync(response, t.EndPoint, cancellationToken);
                        break;
                }
            }
            catch (Exception err)
            {
                // Send failures are logged and the loop moves on to the next message.
                if (!cancellationToken.IsCancellationRequested)
                    Logger?.Warning(err, $"Dns Server Failed to send outgoing message {response.Id}");
            }
        }
    }

    /// <summary>
    /// A records pass only on IPv4 listeners and AAAA only on IPv6 ones, so on a listener bound to
    /// ::1 every A record is dropped; other types always pass.
    /// </summary>
    private bool IsValidRecord(DnsRecord record, Dictionary<string, string> variables)
    {
        if (record.Type == DnsRecordType.A)
        {
            return variables.TryGetValue("address", out var addrstr) && IPAddress.Parse(addrstr).AddressFamily == AddressFamily.InterNetwork;
        }

        if (record.Type == DnsRecordType.AAAA)
        {
            return variables.TryGetValue("address", out var addrstr) && IPAddress.Parse(addrstr).AddressFamily == AddressFamily.InterNetworkV6;
        }

        return true;
    }

    // create a response
    // https://www.rfc-editor.org/rfc/rfc1035#section-4.1
    private DnsMessage? CreateResponse(DnsMessage request, Dictionary<string, string> variables)
    {
        // Incoming responses are ignored by returning null, which the caller skips without
        // sending.
        if (request.IsReponse)
            return null;

        var response = new DnsMessage();
        response.Id = request.Id;
        response.IsReponse = true;
        response.Operation = request.Operation;
        // The questions are echoed back as the same list instance.
        response.Questions = request.Questions;
        response.Answers = new List<DnsRecord>();
        response.Additionals = new List<DnsRecord>();
        response.Authorities = new List<DnsRecord>();

        // we only understand OPERATION Query
        if (request.Operation != OperationCode.Query)
        {
            // Only standard queries are answered; any other operation gets NotImplemented with
            // empty sections.
            response.ResponseCode = ResponseCode.NotImplemented;
            return response;
        }

        // I dont think its valid to have no questions so answer with a failure
        if (request.Questions == null || request.Questions.Count == 0)
        {
            response.ResponseCode = ResponseCode.Error;
            return response;
        }

        // gather all the records that may match a question
        var records = new List<DnsRecord>();
        // Records are parsed fresh on each request, so option changes and added records apply
        // immediately; one string that fails to parse throws and the caller drops the whole
        // message.
        records.AddRange(OptionsMonitor.CurrentValue.Records.Select(r => DnsRecord.Parse(r.Value.ReplaceVariables(variables))).Where(r => IsValidRecord(r, variables)));
        // The lock is held only while the shared list is copied into the local one.
        lock (DnsRecords)
        {
            records.AddRange(DnsRecords.Select(r => DnsRecord.Parse(r.ReplaceVariables(variables))).Where(r => IsValidRecord(r, variables)));
        }

        // Every listener sets "domain" before receiving, so this lookup finds it; questions of
        // classes other than IN are skipped below.
        var domain = variables["domain"];
        // check the questions, only support IN class ( internet addresses )
        foreach (var question in request.Questions.Where(q => q.Class == DnsRecordClass.IN))
        {
            Logger.Debug($"Dns Server Question {request.Id} {question.Type} {question.Name}");

            // add all records that match the question
            response.Answers.AddRange(records.Where(r => IsMatch(r, question.Type, question.Name, domain)));

            // add the related TXT, A and AAAA to the additionals
            // https://datatracker.ietf.org/doc/html/rfc2782#section-12
            if (question.Type == DnsRecordType.SRV)
            {
                // Response.Answers accumulates across questions, so with several questions these
                // loops and the debug logs also cover answers from earlier questions. TXT records
                // are looked up by the question name, once per SRV answer.
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    response.Additionals.AddRange(records.Where(r => IsMatch(r, DnsRecordType.TXT, question.Name, domain)));
                }
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    // A and AAAA records are looked up by each SRV answer's target rather than by
                    // the question name.
                    response.Additionals.AddRange(records.Where(r => IsMatch(r, DnsRecordType.A, answer.Target, domain)));
                }
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    response.Additionals.AddRange(records.Where(r => IsMatch(r, DnsRecordType.AAAA, answer.Target, domain)));
                }
            }

            foreach (var answer in response.Answers)
            {
                Logger.Debug($"Dns Server Answer {response.Id} {answer}");
            }

            foreach (var additional in response.Additionals)
            {
                Logger.Debug($"Dns Server Addition {response.Id} {additional}");
            }
        }

        return response;
    }

    /// <summary>
    /// The type must match exactly; the record name is then qualified with the domain, so record
    /// "printer" with domain "local" becomes "printer.local" and is compared with the queried name
    /// through IsLike.
    /// </summary>
    private bool IsMatch(DnsRecord record, DnsRecordType type, string query, string domain)
    {
        if (record.Type != type)
            return false;
        return (record.Name + "." + domain).IsLike(query);
    }
}
