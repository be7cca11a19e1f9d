// Stand-in for a STUN server (RFC 3489), which this machine lacks: a UDP listener that answers each
// binding request with the address and port it received it from (MAPPED-ADDRESS) and its own
// address as SOURCE-ADDRESS and CHANGED-ADDRESS. It has no second address, so requests asking for
// an answer from another IP or port (CHANGE-REQUEST) go unanswered, as their answer could not
// come from there.
using System.Net;
using System.Net.Sockets;

namespace StunServer;

public sealed class StunServer : IDisposable
{
    private readonly Socket Socket;
    private readonly CancellationTokenSource Stop = new();

    public StunServer(IPEndPoint endPoint)
    {
        Socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        Socket.Bind(endPoint);
        _ = RunAsync();
    }

    public IPEndPoint EndPoint => (IPEndPoint)Socket.LocalEndPoint!;

    private async Task RunAsync()
    {
        var buffer = new byte[576];
        while (!Stop.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await Socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(EndPoint.Address, 0), Stop.Token);
            }
            catch (Exception) when (Stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            var answer = Answer(buffer.AsSpan(0, received.ReceivedBytes), (IPEndPoint)received.RemoteEndPoint);
            if (answer != null)
                await Socket.SendToAsync(answer, SocketFlags.None, received.RemoteEndPoint);
        }
    }

    private byte[]? Answer(ReadOnlySpan<byte> request, IPEndPoint client)
    {
        // Header: type 0x0001 (binding request), attribute length, 16-byte transaction id.
        if (request.Length < 20 || ((request[0] << 8) | request[1]) != 0x0001)
            return null;
        var length = (request[2] << 8) | request[3];
        for (var offset = 20; offset + 4 <= Math.Min(request.Length, 20 + length);)
        {
            var type = (request[offset] << 8) | request[offset + 1];
            var size = (request[offset + 2] << 8) | request[offset + 3];
            // CHANGE-REQUEST with the change-IP or change-port flag set.
            if (type == 0x0003 && size == 4 && offset + 8 <= request.Length && (request[offset + 7] & 0x06) != 0)
                return null;
            offset += 4 + size;
        }

        var body = new List<byte>();
        AddAddress(body, 0x0001, client);
        AddAddress(body, 0x0004, EndPoint);
        AddAddress(body, 0x0005, EndPoint);
        var response = new List<byte> { 0x01, 0x01, (byte)(body.Count >> 8), (byte)body.Count };
        response.AddRange(request.Slice(4, 16).ToArray());
        response.AddRange(body);
        return response.ToArray();
    }

    private static void AddAddress(List<byte> body, int type, IPEndPoint endPoint)
    {
        var address = endPoint.Address.GetAddressBytes();
        body.AddRange([(byte)(type >> 8), (byte)type, 0, (byte)(4 + address.Length)]);
        body.AddRange([0, (byte)(address.Length == 4 ? 1 : 2), (byte)(endPoint.Port >> 8), (byte)endPoint.Port]);
        body.AddRange(address);
    }

    public void Dispose()
    {
        Stop.Cancel();
        Socket.Dispose();
    }
}
