/*
 * Carries message bus strings over a TCP socket in length-prefixed frames: a 4-byte big-endian
 * byte count followed by the UTF-8 text. Sends and receives each reuse one buffer per instance;
 * each buffer grows as needed and never shrinks. The first Start overload runs the transport as a
 * server on an accepted socket, and the second runs it as a named client.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SocketExtensions = Platform.SocketExtensions;

namespace Platform.MessageBus.Tcp;

public class MessageBusTcpTransport : MessageBusTransport
{
    private Byte[] WriteBuffer  = new Byte[1024];
    private Byte[] ReadBuffer  = new Byte[1024];
    private Socket Socket;
    private Int32 ReadSize = 0;

    public MessageBusTcpTransport(IServiceProvider provider) : base(provider)
    {
        Cost = 10;
    }

    public override String Transport => "Tcp";
    public override EndPoint? LocalEndPoint => Socket?.LocalEndPoint;

    public override EndPoint? RemoteEndPoint => Socket?.RemoteEndPoint;

    public void Start(IMessageBus bus, Socket socket, Double? cost, CancellationToken cancellationToken)
    {
        if (cost != null)
            Cost = cost.Value;
        
        Socket = socket;

        StartServer(bus, "Server",cancellationToken);
    }

    public void Start(IMessageBus bus, Socket socket, String name, Double? cost, CancellationToken cancellationToken)
    {
        if (cost != null)
            Cost = cost.Value;
        
        Socket = socket;

        StartClient(bus, name, cancellationToken);
    }

    protected override Task OnDisconnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Disconnect and Dispose are tried separately, so a failed disconnect still lets the
            // socket be disposed.
            Socket.Disconnect(false);
        }
        catch
        {
            // ignored
        }

        try
        {
            Socket.Dispose();
        }
        catch
        {
            // ignored
        }

        return Task.CompletedTask;
    }

    protected override async Task OnSendMessageAsync(String message, CancellationToken cancellationToken)
    {
        try
        {
            var messageLength = Encoding.UTF8.GetByteCount(message);

            // Grows with 512 bytes of slack: a 1500-byte message needs 1504, so the buffer becomes
            // 2012 bytes.
            if (WriteBuffer.Length < messageLength+4)
                Array.Resize(ref WriteBuffer, messageLength + 512);

            // 4 bytes(32 bits) message length
            WriteBuffer[0] = (Byte)((messageLength >> 24) & 0xFF);
            WriteBuffer[1] = (Byte)((messageLength >> 16) & 0xFF);
            WriteBuffer[2] = (Byte)((messageLength >> 8) & 0xFF);
            WriteBuffer[3] = (Byte)(messageLength & 0xFF);

            // The text goes after the 4-byte header; for a 300-byte message the frame is 00 00 01
            // 2C followed by 300 bytes.
            Encoding.UTF8.GetBytes(message, 0, message.Length, WriteBuffer,4);

            var segment = new ArraySegment<Byte>(WriteBuffer, 0, messageLength+4);
            
            // SendAsync may send fewer bytes than asked, so the loop resends the rest until the
            // whole frame is out.
            while (segment.Count > 0)
            {
                // SendAsync to socket
                var length = await Socket.SendAsync(segment, SocketFlags.None);

                // check if length is 0 - it means the socket is disconnected
                if (length == 0)
                    throw new EndOfStreamException();

                // slice the buffer if necessary
                segment = segment.Slice(length);
            }
        }
        catch (SocketException)
        {
            // A socket error during cancellation surfaces as OperationCanceledException; any other
            // is rethrown as is.
            cancellationToken.ThrowIfCancellationRequested();

            throw;
        }
    }

    protected override async Task<String> OnReceiveMessageAsync(CancellationToken cancellationToken)
    {
        await ReadBufferAsync(4, cancellationToken);

        // The header is read into the start of ReadBuffer and converted from network order; the
        // payload read below overwrites it, which is why the size is saved first.
        ReadSize = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadBuffer, 0));

        // Negative only when the top bit is set; zero reads nothing and yields an empty string.
        if (ReadSize < 0)
            throw new InvalidDataException($"Invalid message length {ReadSize}");

        await ReadBufferAsync(ReadSize, cancellationToken);

        var message = Encoding.UTF8.GetString(ReadBuffer, 0, ReadSize);

        return message;
    }

    private async Task ReadBufferAsync(Int32 count, CancellationToken cancellationToken)
    {
        try
        {
            var offset = 0;
            
            while (offset < count)
            {
                // grow the buffer only as data actually arrives
                if (offset == ReadBuffer.Length)
                    Array.Resize(ref ReadBuffer, (Int32)Math.Min(count, 2L * ReadBuffer.Length));

                // Asks only for the bytes still missing, so a read never runs past count into the
                // next frame.
                var segment = new ArraySegment<Byte>(ReadBuffer, offset, Math.Min(count, ReadBuffer.Length) - offset);

                // ReceiveAsync from socket
                var length = await Socket.ReceiveAsync(segment, SocketFlags.None);

                // check if length is 0 - it means the socket is disconnected
                if (length == 0)
                    throw new EndOfStreamException();

                // advance the offset if necessary
                offset += length;
            }
        }
        catch (SocketException)
        {
            cancellationToken.ThrowIfCancellationRequested();

            throw;
        }
    }
}
