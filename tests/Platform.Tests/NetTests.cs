/*
 * Tests the platform's network helpers: parsing addresses, endpoints and MAC addresses,
 * classifying addresses, finding network interfaces, UDP send and receive with timeouts or
 * cancellation, multicast binding, and HTTP tokens, quoted strings, dates and header values.
 * Socket tests use UDP sockets bound to loopback on ports the system picks.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Platform;
using Platform.Net;

namespace Platform.Tests;

public class NetTests
{
    /// <summary>
    /// Valid IPv4 and IPv6 forms parse. An octet over 255, three parts, a host name or a bad hex
    /// digit give null.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.10", "192.168.1.10")]
    [InlineData("1::2", "1::2")]
    [InlineData("::1", "::1")]
    [InlineData("fe80::1:2", "fe80::1:2")]
    [InlineData("::ffff:10.0.0.1", "::ffff:10.0.0.1")]
    [InlineData("256.1.1.1", null)]
    [InlineData("1.2.3", null)]
    [InlineData("host", null)]
    [InlineData("1::g", null)]
    public void Text_becomes_an_ip_address(string text, string? expected)
    {
        Assert.Equal(expected == null ? null : IPAddress.Parse(expected), text.ToIPAddress());
    }

    [Fact]
    public void Endpoints_and_address_kinds()
    {
        Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 8080), "10.0.0.1:8080".ToIPEndPoint());
        // With no port in the text, the port comes from the given default endpoint; with no
        // default, the result is null.
        Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 53), "10.0.0.1".ToIPEndPoint(new IPEndPoint(IPAddress.Any, 53)));
        Assert.Null("10.0.0.1".ToIPEndPoint());
        Assert.True(IPAddress.Parse("224.0.0.251").IsMulticast());
        Assert.True(IPAddress.Parse("ff02::fb").IsMulticast());
        Assert.False(IPAddress.Parse("10.0.0.1").IsMulticast());
        Assert.True(IPAddress.Parse("10.0.0.1").IsUnicast());
        Assert.False(IPAddress.Broadcast.IsUnicast());
        Assert.False(IPAddress.Parse("224.0.0.251").IsUnicast());
        // Loopback and the IPv6 any address are not valid for binding.
        Assert.True(IPAddress.Parse("10.0.0.1").IsValidForBinding());
        Assert.False(IPAddress.Loopback.IsValidForBinding());
        Assert.False(IPAddress.IPv6Any.IsValidForBinding());
    }

    [Fact]
    public async Task Endpoint_lists_take_ports_and_drop_repeats()
    {
        var endpoints = await new[] { "udp://[::1]", "tcp://127.0.0.1:1", "udp://127.0.0.1:53", "udp://127.0.0.1:53" }
            .ToIPEndPointsAsync("udp", 5353, default);
        Assert.Equal(new[] { new IPEndPoint(IPAddress.IPv6Loopback, 5353), new IPEndPoint(IPAddress.Loopback, 53) }, endpoints);
    }

    [Fact]
    public async Task Endpoint_list_gives_a_source_without_a_port_the_default_port()
    {
        var endpoints = await new[] { "udp://127.0.0.1:53", "udp://[::1]" }.ToIPEndPointsAsync("udp", 5353, default);
        Assert.Equal(new[] { new IPEndPoint(IPAddress.Loopback, 53), new IPEndPoint(IPAddress.IPv6Loopback, 5353) }, endpoints);
    }

    [Fact]
    public void Loopback_interface_is_found_by_address()
    {
        // Finds the interface that carries the loopback address; it does not count as enabled and
        // wired.
        var nic = IPAddress.Loopback.GetNetworkInterface();
        Assert.Equal(NetworkInterfaceType.Loopback, nic.NetworkInterfaceType);
        Assert.False(nic.IsEnabledAndWired());
        Assert.Contains(IPAddress.Loopback, NetworkInterfaceExtensions.GetAllIpAddresses());
        Assert.Contains(IPAddress.Loopback, nic.GetAllIpAddresses());
        // An unknown interface name gives IPAddress.None.
        Assert.Equal(IPAddress.None, NetworkInterfaceExtensions.GetIpAddressFromInterface("no such nic", null));

        var network = NetworkInterfaceExtensions.GetUnicastAddresses().First(a => a.Address.Equals(IPAddress.Loopback));
        Assert.True(network.IsAddressWithinSubnet(IPAddress.Parse("127.1.2.3")));
        Assert.False(network.IsAddressWithinSubnet(IPAddress.Parse("10.0.0.1")));
        Assert.False(network.IsAddressWithinSubnet(IPAddress.IPv6Loopback));
    }

    [Fact]
    public void Mac_addresses_parse_and_format()
    {
        // Dashed and dotted forms parse to the same address. Format X: gives upper case with
        // colons, x gives lower case with no separator, and any other format throws.
        var mac = "00-1a-2b-3c-4d-5e".ToPhysicalAddress()!;
        Assert.Equal("00:1A:2B:3C:4D:5E", mac.ToString("X:", null));
        Assert.Equal("001a2b3c4d5e", mac.ToString("x", null));
        Assert.Equal(mac, "001A.2B3C.4D5E".ToPhysicalAddress());
        Assert.Null("00-1A".ToPhysicalAddress());
        Assert.Same(PhysicalAddressExtensions.None, "bad".ToPhysicalAddress(PhysicalAddressExtensions.None));
        // The six bytes are read as a big-endian number, so 01 02 in the last two bytes is 256 + 2
        // = 258.
        Assert.Equal(258L, "00:00:00:00:01:02".ToPhysicalAddress()!.ToLong());
        Assert.Throws<ArgumentException>(() => mac.ToString("q", null));
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port, so each call gets a separate address.
    /// </summary>
    private static Socket Udp()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }

    [Fact]
    public async Task Udp_send_and_receive_on_loopback()
    {
        using var receiver = Udp();
        using var sender = Udp();
        var data = new byte[] { 1, 2, 3 };
        // The timeout overloads return the byte count, and the receive also reports the sender's
        // endpoint.
        Assert.Equal(3, await sender.SendToAsync(data, 0, 3, SocketFlags.None, receiver.LocalEndPoint!, TimeSpan.FromSeconds(5)));
        var buffer = new byte[16];
        var result = await receiver.ReceiveFromAsync(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromSeconds(5));
        Assert.Equal(3, result.Count);
        Assert.Equal(sender.LocalEndPoint, result.EndPoint);

        // Only the first two bytes are sent, so the receive returns 2.
        sender.SendTo(data, 0, 2, SocketFlags.None, receiver.LocalEndPoint!, TimeSpan.FromSeconds(5));
        Assert.Equal(2, receiver.Receive(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromSeconds(5)));
        Assert.Equal(NetworkInterfaceType.Loopback, receiver.GetNetworkInterface().NetworkInterfaceType);
    }

    [Fact]
    public async Task Socket_waits_end_in_timeout_or_cancel()
    {
        using var socket = Udp();
        var buffer = new byte[16];
        // With nothing sent, both the sync and the async receive end in TimeoutException after 50
        // ms.
        Assert.Throws<TimeoutException>(() => socket.Receive(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromMilliseconds(50)));
        await Assert.ThrowsAsync<TimeoutException>(() => socket.ReceiveFromAsync(buffer, 0, buffer.Length, SocketFlags.None, TimeSpan.FromMilliseconds(50)));

        using var other = Udp();
        using var cancel = new CancellationTokenSource(50);
        // When the token cancels, the receive ends with a cancellation exception and the socket is
        // left disposed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => other.ReceiveAsync(buffer, 0, buffer.Length, SocketFlags.None, cancel.Token));
        Assert.Throws<ObjectDisposedException>(() => other.Available);
    }

    [Fact]
    public void BindMulticast_binds_shared_and_joins_on_the_bound_interface()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // The test expects address reuse to be on and the multicast interface set to the bound
        // loopback address.
        socket.BindMulticast(new IPEndPoint(IPAddress.Loopback, 0), IPAddress.Parse("239.255.42.99"), false);
        Assert.True(socket.IsBound);
        Assert.NotEqual(0, (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress)!);
        Assert.Equal(IPAddress.Loopback.GetAddressBytes(), socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, 4));
    }

    [Fact]
    public void Tokens_and_quoted_header_values()
    {
        Assert.True(NetValue.IsToken("x-gzip.1"));
        Assert.False(NetValue.IsToken("a b"));
        Assert.False(NetValue.IsToken("a;b"));
        var writer = new NetStringWriter();
        writer.WriteTokenOrQuotedString("utf-8");
        writer.Write(';');
        writer.WriteTokenOrQuotedString("a b");
        // A token is written as is, text with a space is quoted, and null writes nothing.
        writer.WriteTokenOrQuotedString(null!);
        Assert.Equal("utf-8;\"a b\"", writer.ToString());

        var time = new DateTime(1994, 11, 6, 8, 49, 37, DateTimeKind.Utc);
        // One UTC time in four formats: HTTP with a one-digit day, RFC 850 with the full weekday
        // and a two-digit year, asctime, and RFC 822 ending in UT.
        Assert.Equal("Sun, 6 Nov 1994 08:49:37 GMT", writer.WriteDateTimeHttp(time));
        Assert.Equal("Sunday, 06-Nov-94 08:49:37 UTC", writer.WriteDateTimeRfc850(time));
        Assert.Equal("Sun Nov 06 08:49:37 1994", writer.WriteDateTimeAscTime(time));
        Assert.Equal("Sun, 6 Nov 94 08:49:37 UT", writer.WriteDateTimeRfc822(time));
    }

    private class Parameter : NetValue
    {
        public Parameter(string source) : base(source) { }

        public string? Name, Value;

        public void Load() => Decode();

        protected override void OnDecode(NetStringReader reader)
        {
            Name = reader.ReadAllOrUntil('=');
            // Value stays null when no equals sign follows the name.
            Value = reader.Read('=') ? reader.ReadAll() : null;
        }

        protected override void OnEncode(NetStringWriter writer)
        {
            writer.Write(Name!);
            writer.Write('=');
            writer.WriteTokenOrQuotedString(Value!);
        }
    }

    [Fact]
    public void Header_value_decodes_once_and_encodes_from_its_state()
    {
        var parameter = new Parameter("charset=utf-8");
        // Before Load, Encode returns the source text unchanged.
        Assert.Equal("charset=utf-8", parameter.Encode());
        parameter.Load();
        Assert.Equal(("charset", "utf-8"), (parameter.Name, parameter.Value));
        parameter.Value = "a b";
        // After a change, ToString encodes from the fields and quotes the value because it holds a
        // space.
        Assert.Equal("charset=\"a b\"", parameter.ToString());
        Assert.True(parameter.IsMatch(new Parameter("charset=\"a b\"")));
    }
}
