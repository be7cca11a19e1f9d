/*
 * Socket and interface helpers that move DnsMessage objects on and off the wire. Sending turns a
 * message into a trimmed byte array with GetMessageBytes, then loops until every byte is sent.
 * Receiving collects chunks into a buffer and retries parsing until a message comes out, a
 * zero-byte receive ends the read, or cancellation is requested. Interface helpers pick local
 * addresses and a domain suffix; Multicast limits them to multicast-capable interfaces and the
 * fixed "local" domain.
 */
using Platform.Dns.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Platform.Dns.Messages;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Dns
{
    public static class DnsTools
    {
        /// <summary>
        /// Multicast DNS group addresses. These fields are static but not readonly, so assigning
        /// one changes every later GetMulticastAddress result.
        /// </summary>
        public static IPAddress IPv4MulticastAddress = IPAddress.Parse("224.0.0.251");
        public static IPAddress IPv6MulticastAddress = IPAddress.Parse("ff02::fb");
        public const int ServerPort = 53;
        public const int MulticastPort = 5353;

        public static IPAddress GetMulticastAddress(AddressFamily family)
        {
            // Any family other than InterNetwork gets the IPv6 group, including an unspecified
            // family.
            return family == AddressFamily.InterNetwork ? IPv4MulticastAddress : IPv6MulticastAddress;
        }

        /// <summary>
        /// Lazily yields every unicast address, IPv4 and IPv6, of each interface that is up. For
        /// Multicast, interfaces without multicast support are skipped.
        /// </summary>
        public static IEnumerable<IPAddress> GetNetworInterfaceAddresses(DnsProtocol protocol)
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up &&
                    (protocol != DnsProtocol.Multicast || nic.SupportsMulticast))

                {
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                    {
                        yield return address.Address;
                    }
                }
            }
        }

        public static string GetDomainName(this NetworkInterface nic, DnsProtocol protocol)
        {
            if (protocol == DnsProtocol.Multicast)
            {
                return "local";
            }

            // A null or empty suffix falls back to "local".
            string nicDnsSuffix = nic.GetIPProperties()?.DnsSuffix;
            return !string.IsNullOrEmpty(nicDnsSuffix) ? nicDnsSuffix : "local";
        }

        public static byte[] GetMessageBytes(this DnsMessage message)
        {
            using MemoryStream ms = new MemoryStream();
            message.Write(ms);
            ms.Flush();

            // GetBuffer returns the backing array, which is usually longer than the data, so it is
            // cut to Length; for example, a 45-byte message in a 256-byte buffer becomes 45 bytes.
            byte[] buffer = ms.GetBuffer();
            Array.Resize(ref buffer, (int)ms.Length);
            return buffer;
        }

        public static async Task<(IPEndPoint, DnsMessage)> ReadDnsMessageFromAsync(this Socket socket, TimeSpan timeout, ILogger logger, CancellationToken cancellationToken)
        {
            for (; ; )
            {
                // A fresh accumulator for each attempt: after a malformed packet the inner loop
                // breaks back here, and the earlier bytes are dropped.
                using var stream = new MemoryStream();

                for (; ; )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] buffer = new byte[2048];

                    // Each receive fills a new 2048-byte buffer. A zero count ends the whole read
                    // with (null, null) rather than throwing.
                    SocketExtensions.ReceiveFromResult result = await socket.ReceiveFromAsync(buffer, 0, buffer.Length, SocketFlags.None, timeout, cancellationToken);
                    if (result.Count == 0)
                    {
                        return (null, null);
                    }

                    IPEndPoint iPEndPoint = (IPEndPoint)result.EndPoint;

                    LoggerContext.Set("LocalEndpoint", $"{socket.LocalEndPoint}");
                    LoggerContext.Set("RemoteEndpoint", $"{iPEndPoint}");

                    stream.Write(buffer, 0, result.Count);

                    try
                    {
                        using MemoryStream ms = new MemoryStream(stream.GetBuffer(), 0, (int)stream.Length);
                        DnsMessage dnsAnswer = DnsMessage.Read(ms);
                        return (iPEndPoint, dnsAnswer);
                    }
                    catch (Exception ex)
                    {
                        // A TCP read under 512 bytes may only be partial, so it keeps receiving
                        // into the same buffer; anything else is logged and discarded.
                        if (socket.ProtocolType == ProtocolType.Tcp && stream.Length < 512)
                        {
                            continue;
                        }

                        logger?.Warning(ex, "Received malformed dns packet");
                        break;
                    }
                }
            }
        }

        public static async Task SendDnsMessageToAsync(this Socket socket, DnsMessage message, IPEndPoint endpoint, CancellationToken cancellationToken)
        {
            byte[] buffer = message.GetMessageBytes();

            int offset = 0;
            while (offset < buffer.Length)
            {
                // A send may accept fewer bytes than asked, so the offset advances by each count
                // until the whole message is out.
                offset += await socket.SendToAsync(buffer, offset, buffer.Length - offset, SocketFlags.None, endpoint, cancellationToken);
            }
        }

        public static async Task SendDnsMessageAsync(this Socket socket, DnsMessage message, CancellationToken cancellationToken)
        {
            byte[] buffer = message.GetMessageBytes();

            int offset = 0;
            while (offset < buffer.Length)
            {
                offset += await socket.SendAsync(buffer, offset, buffer.Length - offset, SocketFlags.None, cancellationToken);
            }
        }

    }
}
