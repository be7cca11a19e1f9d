/*
 * Classifies the NAT between this host and the internet by running a series of STUN binding tests
 * over one UDP socket. The public QueryAsync overloads funnel into the one taking a socket factory
 * and a server endpoint. The parameterless and address forms only choose how the socket is made,
 * and the factory-only form reads the server from options and resolves it. Each test goes through
 * GetResponseAsync, which resends the request with growing timeouts and matches the reply by
 * transaction ID, using SendAsync and ReceiveAsync for each datagram. The result carries the
 * network type and, once any reply has arrived, the first mapped address.
 */
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Stun.Enums;
using Platform.Stun.Interfaces;
using Platform.Stun.Models;
using Platform.Stun.Options;
using System.Net;
using System.Net.Sockets;

namespace Platform.Stun.Services
{
    /// <summary>
    /// The only state is the options monitor, so one instance can serve all queries.
    /// </summary>
    [Singleton(typeof(IStunClient))]
    internal class StunClient : IStunClient
    {
        private readonly IOptionsMonitor<StunOptions> OptionsMonitor;

        public StunClient(IOptionsMonitor<StunOptions> options)
        {
            OptionsMonitor = options;
        }

        public async Task<StunResult> QueryAsync(CancellationToken cancellationToken)
        {
            // The socket is left unbound, so the operating system picks its local address and port
            // on the first send.
            return await QueryAsync(() => new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp), cancellationToken);
        }

        public async Task<StunResult> QueryAsync(IPAddress localAddress, CancellationToken cancellationToken)
        {
            return await QueryAsync(() =>
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 0 lets the operating system pick a free port on the given local address.
                socket.Bind(new IPEndPoint(localAddress, 0));
                return socket;
            }, cancellationToken);
        }
        
        public async Task<StunResult> QueryAsync(Func<Socket> socketFactory, CancellationToken cancellationToken)
        {
            // Options are read on every call, so a configuration reload takes effect at the next
            // query.
            var hostname = OptionsMonitor.CurrentValue.Hostname;
            var port = OptionsMonitor.CurrentValue.Port;

            if (!IPAddress.TryParse(hostname, out var address))
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Dns.GetHostEntry(string)' is unsupported on: 'ios', 'tvos'
                // Only the first resolved IPv4 address is used, as the sockets are IPv4, and the
                // lookup is synchronous.
                address = Dns.GetHostEntry(hostname).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Dns.GetHostEntry(string)' is unsupported on: 'ios', 'tvos'
            }

            return await QueryAsync(socketFactory, new IPEndPoint(address, port), cancellationToken);
        }

        public async Task<StunResult> QueryAsync(Func<Socket> socketFactory, IPEndPoint server, CancellationToken cancellationToken)
        {
            // One socket for all tests, so every test is sent from the same local port.
            using var socket = socketFactory();
            var test1 = await GetResponseAsync(new StunMessage(), socket, server, cancellationToken);
            if (test1 == null)
                return new StunResult(NetworkType.UdpBlocked);
            // IPEndPoint equality compares both address and port, so the host counts as open only
            // when the server saw exactly the socket's local endpoint.
            if (test1.Value.local.Equals(test1.Value.remote.MappedAddress))
            {
                return new StunResult(NetworkType.OpenInternet, test1.Value.remote.MappedAddress);
            }

            // Reaching here means the server saw an endpoint different from the local one. Any
            // reply to this request, which is built from the first reply's changed address,
            // classifies the network as full cone.
            var test2 = await GetResponseAsync(new StunMessage(test1.Value.remote.ChangedAddress), socket, server, cancellationToken);
            if (test2 != null)
            {
                return new StunResult(NetworkType.FullCone, test1.Value.remote.MappedAddress);
            }

            // Repeats the plain request to the alternate address, and its mapped address is compared
            // with the first one. A failure here aborts instead of classifying.
            var test1_2 = await GetResponseAsync(new StunMessage(), socket, test1.Value.remote.ChangedAddress!, cancellationToken);

            if (test1_2 == null)
            {
                throw new Exception("STUN Failed");
            }

            // A missing mapped address also yields Symmetric, because the null-conditional
            // comparison gives null rather than true. Otherwise one more request to the original
            // server, built with false and true, decides: no reply gives PortRestrictedCone and a
            // reply gives RestrictedCone.
            return (test1_2.Value.remote.MappedAddress?.Equals(test1.Value.remote.MappedAddress) != true)
                ? new StunResult(NetworkType.Symmetric, test1.Value.remote.MappedAddress)
                : new StunResult(
                    (await GetResponseAsync(new StunMessage(false, true), socket, server, cancellationToken)) == null
                        ? NetworkType.PortRestrictedCone
                        : NetworkType.RestrictedCone, test1.Value.remote.MappedAddress);
        }

        /// <summary>
        /// Each attempt doubles the timeout: 500 ms, then 1000, 2000, up to 32000 (seven attempts,
        /// 63.5 s in all). Null means no matching reply arrived.
        /// </summary>
        private async Task<(StunMessage remote, IPEndPoint local)?> GetResponseAsync(StunMessage request, Socket socket, IPEndPoint remoteEndPoint, CancellationToken cancellationToken)
        {
            // A reply whose transaction ID does not match is dropped. The loop then resends in the
            // next, longer attempt instead of waiting again within the same one.
            for (var attemptTime = 500; attemptTime < 500 * Math.Pow(2, 7); attemptTime *= 2)
            {
                var timeout = TimeSpan.FromMilliseconds(attemptTime);
                // The same timeout is handed to both the send and the receive of one attempt.
                await SendAsync(socket, request.ToBytes(), remoteEndPoint, timeout, cancellationToken);

                byte[] data;
                try
                {
                    data = await ReceiveAsync(socket, timeout, cancellationToken);
                }
                catch (TimeoutException)
                {
                    // No reply within this attempt's time: the next attempt waits twice as long.
                    continue;
                }
                using var stream = new MemoryStream(data, 0, data.Length);
                var response = StunMessage.Read(stream);
                // The local endpoint is returned with the reply because the first test compares it
                // with the mapped address.
                if (response.TransactionID == request.TransactionID)
                    return (response, (IPEndPoint)socket.LocalEndPoint);
            }
            

            return null;
        }

        private async Task SendAsync(Socket socket, byte[] source, IPEndPoint endPoint, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // A send that reports fewer bytes than the message length is treated as a socket
            // failure and is not retried.
            if (await socket.SendToAsync(source, 0, source.Length, SocketFlags.None, endPoint, timeout, cancellationToken) != source.Length)
            {
                throw new SocketException();
            }
        }

        private async Task<byte[]> ReceiveAsync(Socket socket, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var buffer = new byte[512];
            // The wait is cancelled rather than the socket closed, so the socket serves the next
            // attempt and test.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires either on the caller's token or after this attempt's
            // timeout, and the filter below tells the two apart.
            timer.CancelAfter(timeout);
            int count;
            try
            {
                // Only a cancellation caused by the timer becomes TimeoutException, which
                // GetResponseAsync treats as a retry. A caller cancellation propagates unchanged
                // and ends the whole query.
                count = await socket.ReceiveAsync(buffer, SocketFlags.None, timer.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException();
            }

            // A zero-byte receive is treated as a socket error rather than as an empty reply.
            if (count <= 0)
            {
                throw new SocketException();
            }

            // Trims the array to the received length, so a 72-byte reply yields a 72-byte array
            // and the parser sees no trailing zeros.
            Array.Resize(ref buffer, count);

            return buffer;
        }
    }
}
