/*
 * Answers DNS queries over TCP, UDP and multicast from text records, which come both from
 * configuration and from calls to AddRecord. OnRunAsync turns each configured address into one or
 * more listener tasks. Each listener rebinds its socket after a failure, waiting ten seconds
 * between attempts, and passes incoming messages to RunReceiverAsync, which builds replies through
 * CreateResponse. Every listener has its own variables (address, hostname, domain), which are
 * substituted into the record text before parsing, so the same configured record can give a
 * different answer on each endpoint. Configuration changes and network availability or address
 * changes all log a message and call Restart.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using Platform.Dns.Enums;
using Platform.Dns.Messages;
using Platform.Hosting;
using Platform.Logging;

namespace Platform.Dns.Server;

public class DnsServer : RestartableBackgroundTask
{
    /// <summary>
    /// Read through CurrentValue at each use, so new listeners and each new response see the latest
    /// settings.
    /// </summary>
    private readonly IOptionsMonitor<DnsServerOptions> OptionsMonitor;
    /// <summary>
    /// Holds record texts added at runtime. Listener tasks read it concurrently in CreateResponse,
    /// so every access locks the list itself.
    /// </summary>
    private readonly List<string> DnsRecords;

    /// <summary>
    /// Subscribes to option changes and to the static NetworkChange events; each of these three
    /// handlers leads to a Restart.
    /// </summary>
    public DnsServer(IOptionsMonitor<DnsServerOptions> optionsMonitor)
    {
        OptionsMonitor = optionsMonitor;
        DnsRecords = new List<string>();
        optionsMonitor.OnChange(OnConfigChange);
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    /// <summary>
    /// The text is stored unparsed and is substituted and parsed on every request. A malformed
    /// record therefore shows up only when CreateResponse throws, and RunReceiverAsync logs that as
    /// a failure to process the message.
    /// </summary>
    public void AddRecord(string record)
    {
        lock (DnsRecords)
        {
            DnsRecords.Add(record);
        }
    }

    /// <summary>
    /// Each address has the form scheme:ip:port, with ip and port optional. For example,
    /// "tcp:localhost" gives Tcp on the loopback address with port 0, which the listener later
    /// replaces with its default port. An unknown scheme or an unparseable IP skips the entry
    /// without logging.
    /// </summary>
    protected override async Task OnRunAsync(CancellationToken cancellationToken)
    {
        var tasks = new List<Task>();
        foreach (var address in OptionsMonitor.CurrentValue.Addresses)
        {
            // The shortest entry, "mc", gives Multicast with ip "*" (Any) and port "0".
            var addressParts = address.Split(':');
            var protocol = GetDnsProtocol(addressParts[0]);
            if (protocol.HasValue)
            {
                var ip = GetIpAddress(addressParts.Length > 1 ? addressParts[1] : "*");
                if (!ip.Equals(IPAddress.None))
                {
                    var port = GetIpPort(addressParts.Length > 2 ? addressParts[2] : "0");
                    // Any is not bound as is. A separate listener starts on each address that
                    // DnsTools.GetNetworInterfaceAddresses returns for the protocol, so each one
                    // gets its own "address" variable and, for TCP and UDP, that interface's DNS
                    // suffix.
                    if (ip.Equals(IPAddress.Any))
                    {
                        foreach (var ipAddress in DnsTools.GetNetworInterfaceAddresses(protocol.Value).ToArray())
                        {
                            tasks.Add(CreateListenerTask(protocol.Value, ipAddress, port, cancellationToken));
                        }
                    }
                    else
                    {
                        tasks.Add(CreateListenerTask(protocol.Value, ip, port, cancellationToken));
                    }
                }
            }
        }
        // Listener loops exit only by throwing, so this await ends once cancellation makes every
        // listener throw.
        await Task.WhenAll(tasks);
    }

    private DnsProtocol? GetDnsProtocol(string scheme)
    {
        switch (scheme)
        {
            case "tcp":
                return DnsProtocol.Tcp;
            case "udp":
                return DnsProtocol.Udp;
            case "mc":
                return DnsProtocol.Multicast;
            default:
                return null;
        }
    }

    /// <summary>
    /// "*" maps to Any and "localhost" in any case maps to Loopback. Any other text is parsed as an
    /// IP, and IPAddress.None signals a parse failure, which OnRunAsync treats as "skip this
    /// entry".
    /// </summary>
    private IPAddress GetIpAddress(string address)
    {
        if (address == "*")
        {
            return IPAddress.Any;
        }
        if (address.ToLower() == "localhost")
        {
            return IPAddress.Loopback;
        }
        return IPAddress.TryParse(address, out var ip) ? ip : IPAddress.None;
    }

    /// <summary>
    /// A missing or non-numeric port becomes 0, which each listener reads as "use the protocol's
    /// default port".
    /// </summary>
    private int GetIpPort(string port)
    {
        return int.TryParse(port, out var value) ? value : 0;
    }

    /// <summary>
    /// Each listener gets a new dictionary because the listener writes "domain" into it. The
    /// hostname falls back to the machine name when the option is null or empty. Task.Run starts
    /// the listener loop apart from the caller.
    /// </summary>
    private Task CreateListenerTask(DnsProtocol protocol, IPAddress address, int port, CancellationToken cancellationToken)
    {
        var variables = new Dictionary<string, string>();
        variables["address"] = address.ToString();
        if (string.IsNullOrEmpty(OptionsMonitor.CurrentValue.HostName))
        {
            variables["hostname"] = Environment.MachineName;
        }
        else
        {
            variables["hostname"] = OptionsMonitor.CurrentValue.HostName;
        }
        switch (protocol)
        {
            case DnsProtocol.Udp:
                return Task.Run(() => { return RunUdpListenerAsync(address, port, variables, cancellationToken); });
            case DnsProtocol.Tcp:
                return Task.Run(() => { return RunTcpListenerAsync(address, port, variables, cancellationToken); });
            case DnsProtocol.Multicast:
                return Task.Run(() => { return RunMulticastListenerAsync(address, port, variables, cancellationToken); });
            default:
                throw new ApplicationException("Unknown Dns Server protocol");
        }
    }

    /// <summary>
    /// Port 0 becomes DnsTools.ServerPort. The domain comes from the options or, if none is set,
    /// from the DNS suffix of the interface that owns the address. The outer loop rebuilds the
    /// socket after any non-cancellation failure.
    /// </summary>
    private async Task RunTcpListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        port = port == 0 ? DnsTools.ServerPort : port;
        LoggerContext.Set("LocalEndpoint", $"tcp:{address}:{port}");
        if (string.IsNullOrEmpty(OptionsMonitor.CurrentValue.Domain))
        {
            variables["domain"] = address.GetNetworkInterface().GetIPProperties().DnsSuffix;
        }
        else
        {
            variables["domain"] = OptionsMonitor.CurrentValue.Domain;
        }
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                listener.Bind(new IPEndPoint(address, port));
                // Allows a backlog of 10 pending connections.
                listener.Listen(10);
                Logger.Information("Dns Server endpoint started");
                while (true)
                {
                    var socket = await listener.AcceptAsync(cancellationToken);
                    // Each connection runs as an untracked task so the accept loop moves on at
                    // once. All connections on this endpoint share one variables dictionary.
                    _ = Task.Run(() => RunTcpReceiverAsync(socket, variables, cancellationToken));
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the listener instead of leading to another bind
                // attempt.
                throw;
            }
            catch (Exception e)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.Warning(e, "Dns Server endpoint Failed");
                }
            }
            // The delay also observes the token, so a cancellation during the wait throws and ends
            // the loop.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
    }

    /// <summary>
    /// Works like the TCP listener, but one bound socket serves every client. If RunReceiverAsync
    /// returns because it read a null request, the socket is disposed and rebound after the delay.
    /// </summary>
    private async Task RunUdpListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        port = port == 0 ? DnsTools.ServerPort : port;
        LoggerContext.Set("LocalEndpoint", $"udp:{address}:{port}");
        if (string.IsNullOrEmpty(OptionsMonitor.CurrentValue.Domain))
        {
            variables["domain"] = address.GetNetworkInterface().GetIPProperties().DnsSuffix;
        }
        else
        {
            variables["domain"] = OptionsMonitor.CurrentValue.Domain;
        }
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(address, port));
                Logger.Information("Dns Server endpoint started");
                await RunReceiverAsync(socket, DnsProtocol.Udp, variables, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.Warning(e, "Dns Server endpoint Failed");
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
    }

    private async Task RunMulticastListenerAsync(IPAddress address, int port, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        // Multicast always uses the "local" domain and, when no port is given,
        // DnsTools.MulticastPort.
        port = port == 0 ? DnsTools.MulticastPort : port;
        variables["domain"] = "local";
        LoggerContext.Set("LocalEndpoint", $"mc:{address}:{port}");
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                var mcastAddress = DnsTools.GetMulticastAddress(address.AddressFamily);
                // Binds to the local endpoint and joins the group address that DnsTools gives for
                // the address family.
                socket.BindMulticast(new IPEndPoint(address, port), mcastAddress, false);
                Logger.Information("Dns Server endpoint started");
                await RunReceiverAsync(socket, DnsProtocol.Multicast, variables, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger.Warning(e, "Dns Server endpoint Failed");
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
    }

    /// <summary>
    /// The using declaration disposes the accepted socket however the method ends. Nothing awaits
    /// this task, so cancellation is dropped quietly and other failures are only logged.
    /// </summary>
    private async Task RunTcpReceiverAsync(Socket socket, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        using var connection = socket;
        try
        {
            LoggerContext.Set("Connection", $"tcp:{socket.RemoteEndPoint}");
            Logger.Information("Dns Server Connection started");
            await RunReceiverAsync(socket, DnsProtocol.Tcp, variables, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                Logger.Warning(e, "Dns Server Connection failed");
            }
        }
    }

    /// <summary>
    /// Loops reading one message, building a reply and sending it. A null reply (the incoming
    /// message was itself a response) is skipped without sending. Build failures and send failures
    /// are logged and the loop goes on, so one bad message does not stop the endpoint.
    /// </summary>
    private async Task RunReceiverAsync(Socket socket, DnsProtocol protocol, Dictionary<string, string> variables, CancellationToken cancellationToken)
    {
        while (true)
        {
            var (ep, request) = await DnsTools.ReadDnsMessageFromAsync(socket, Timeout.InfiniteTimeSpan, Logger, cancellationToken);
            if (request == null)
            {
                // A null request ends the receive loop. For TCP this closes the connection,
                // because RunTcpReceiverAsync then returns and disposes the socket.
                return;
            }
            LoggerContext.Set("RemoteEndpoint", $"{ep}");
            DnsMessage response;
            try
            {
                response = CreateResponse(request, variables);
                if (response == null)
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                Logger?.Warning(e, $"Dns Server Failed to process incoming message {request.Id}");
                continue;
            }
            try
            {
                // Multicast gets a reply only when there is at least one answer and no error.
                // Names this server does not hold get no reply at all, rather than an error
                // response sent to the group.
                if (protocol == DnsProtocol.Multicast)
                {
                    if (response.ResponseCode == ResponseCode.NoError && response.Answers.Count > 0)
                    {
                        await DnsTools.SendDnsMessageToAsync(socket, response, ep, cancellationToken);
                    }
                }
                else
                {
                    await DnsTools.SendDnsMessageToAsync(socket, response, ep, cancellationToken);
                }
            }
            catch (Exception e)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Logger?.Warning(e, $"Dns Server Failed to send outgoing message {response.Id}");
                }
            }
        }
    }

    /// <summary>
    /// A records pass only on an IPv4 listener and AAAA records only on an IPv6 one. For example,
    /// an A record is dropped when the listener's address is ::1.
    /// </summary>
    private bool IsValidRecord(DnsRecord record, Dictionary<string, string> variables)
    {
        if (record.Type == DnsRecordType.A)
        {
            return variables.TryGetValue("address", out var address) && IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetwork;
        }
        if (record.Type == DnsRecordType.AAAA)
        {
            return variables.TryGetValue("address", out var address) && IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetworkV6;
        }
        return true;
    }

    /// <summary>
    /// Returns null for incoming responses. Returns NotImplemented for opcodes other than Query and
    /// FormatError when there are no questions. Otherwise it answers every IN-class question from
    /// the configured records followed by the runtime records.
    /// </summary>
    private DnsMessage CreateResponse(DnsMessage request, Dictionary<string, string> variables)
    {
        if (request.IsReponse)
        {
            return null;
        }
        var response = new DnsMessage
        {
            Id = request.Id,
            IsReponse = true,
            Operation = request.Operation,
            Questions = request.Questions,
            Answers = new List<DnsRecord>(),
            Additionals = new List<DnsRecord>(),
            Authorities = new List<DnsRecord>()
        };
        if (request.Operation != OperationCode.Query)
        {
            response.ResponseCode = ResponseCode.NotImplemented;
            return response;
        }
        if (request.Questions == null || request.Questions.Count == 0)
        {
            response.ResponseCode = ResponseCode.FormatError;
            return response;
        }
        // Records are substituted and parsed again on every request, so configured records and
        // those from AddRecord take effect on the next query.
        var allRecords = new List<DnsRecord>();
        allRecords.AddRange(
            OptionsMonitor.CurrentValue.Records
                .Select(r => DnsRecord.Parse(r.Value.ReplaceVariables(variables, "")))
                .Where(r => IsValidRecord(r, variables))
        );
        // The lock is held only while the runtime list is being read.
        lock (DnsRecords)
        {
            allRecords.AddRange(
                DnsRecords
                    .Select(r => DnsRecord.Parse(r.ReplaceVariables(variables, "")))
                    .Where(r => IsValidRecord(r, variables))
            );
        }
        // Every listener sets "domain" before it receives anything, so this indexer finds the key.
        var domain = variables["domain"];
        // Questions of any class other than IN add nothing to the response.
        foreach (var question in request.Questions.Where(q => q.Class == DnsRecordClass.IN))
        {
            Logger.Debug($"Dns Server Question {request.Id} {question.Type} {question.Name}");
            response.Answers.AddRange(allRecords.Where(r => IsMatch(r, question.Type, question.Name, domain)));
            // An SRV answer brings extra records in the additional section: TXT records for the
            // queried name, and A and AAAA records for each SRV target.
            if (question.Type == DnsRecordType.SRV)
            {
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    response.Additionals.AddRange(allRecords.Where(r => IsMatch(r, DnsRecordType.TXT, question.Name, domain)));
                }
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    response.Additionals.AddRange(allRecords.Where(r => IsMatch(r, DnsRecordType.A, answer.Target, domain)));
                }
                foreach (var answer in response.Answers.OfType<DnsRecordSRV>())
                {
                    response.Additionals.AddRange(allRecords.Where(r => IsMatch(r, DnsRecordType.AAAA, answer.Target, domain)));
                }
            }
            foreach (var answer in response.Answers)
            {
                Logger.Debug($"Dns Server Answer {response.Id} {answer}");
            }
            foreach (var addition in response.Additionals)
            {
                Logger.Debug($"Dns Server Addition {response.Id} {addition}");
            }
        }
        // What goes out carries the full name that IsMatch compared ("backend" on domain "local" is
        // "backend.local"): resolvers keep only answers named as they asked.
        foreach (var record in response.Answers.Concat(response.Additionals).Distinct())
        {
            record.Name += "." + domain;
        }
        return response;
    }

    /// <summary>
    /// Stored names have no domain. The full name "name.domain" is checked against the query with
    /// IsLike: a type-A record "backend" on domain "local" is compared as "backend.local".
    /// </summary>
    private bool IsMatch(DnsRecord record, DnsRecordType type, string query, string domain)
    {
        if (record.Type != type)
        {
            return false;
        }
        return (record.Name + "." + domain).IsLike(query);
    }

    /// <summary>
    /// The three change handlers all do the same thing: they log the reason and call Restart.
    /// </summary>
    private void OnConfigChange(DnsServerOptions options, string name)
    {
        Logger.Information("Dns Server Restart because config changed");
        Restart();
    }

    private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs eventArgs)
    {
        Logger.Information("Dns Server Restart because network availability changed");
        Restart();
    }

    private void OnNetworkAddressChanged(object sender, EventArgs eventArgs)
    {
        Logger.Information("Dns Server Restart because network address changed");
        Restart();
    }
}
