/*
 * Carries message bus traffic over a WebSocket, one text message for each bus message. Start
 * stores the socket and starts the transport as a server or a client. Sends encode into a reused
 * UTF-8 buffer; receives gather frames into a growing buffer until the message ends and then
 * decode it. Disconnect closes the socket with a handshake, then aborts and disposes it.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.MessageBus.Ws
{
    public class MessageBusWsTransport : MessageBusTransport
    {
        /// <summary>
        /// Both buffers start at 1024 bytes, grow as needed and keep their larger size for later
        /// messages.
        /// </summary>
        private byte[] WriteBuffer;
        private byte[] ReadBuffer;
        private int ReadSize;
        private WebSocket? Socket;

        public MessageBusWsTransport(IServiceProvider provider) : base(provider)
        {
            WriteBuffer = new byte[1024];
            ReadBuffer = new byte[1024];
            ReadSize = 0;
            Cost = 20;
        }

        public override string Transport => "Ws";

        /// <summary>
        /// WebSocket exposes no socket endpoints, so both are reported as null.
        /// </summary>
        public override EndPoint? LocalEndPoint => null;
        public override EndPoint? RemoteEndPoint => null;

        public void Start(IMessageBus bus, WebSocket socket, double? cost, CancellationToken cancellationToken)
        {
            if(cost != null) 
                Cost = cost.Value;

            Socket = socket;
            
            StartServer(bus, "Server", cancellationToken);
        }

        public void Start(IMessageBus bus, WebSocket socket, string name, double? cost, CancellationToken cancellationToken)
        {
            if(cost != null) 
                Cost = cost.Value;

            Socket = socket;
            
            StartClient(bus, name, cancellationToken);
        }


        protected override async Task OnDisconnectAsync(CancellationToken cancellationToken)
        {
            try {
                await Socket!.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client Terminating", cancellationToken);
            } catch {}
            // Abort and Dispose each run even when the close handshake above failed.
            try { Socket!.Abort(); } catch {}
            try { Socket!.Dispose(); } catch {}
        }

        protected override async Task OnSendMessageAsync(string message, CancellationToken cancellationToken)
        {
            try 
            {
                int size = Encoding.UTF8.GetByteCount(message);
                if(WriteBuffer.Length < size)
                {
                    // For example, a 1500-byte message with the 1024-byte buffer grows it to 2012
                    // bytes.
                    Array.Resize(ref WriteBuffer, size + 512); // add a little extra size to avoid constantly resizing 
                }
                Encoding.UTF8.GetBytes(message, 0, message.Length, WriteBuffer, 0);
                ArraySegment<byte> content = new(WriteBuffer, 0, size);
                // Only the first size bytes are sent, as one complete text message, from the
                // WriteBuffer shared by every send on this transport.
                await Socket!.SendAsync(content, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
            } catch(Exception) 
            {
                // When the token was cancelled, the caller gets OperationCanceledException instead
                // of the socket error.
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }

        protected override async Task<string> OnReceiveMessageAsync(CancellationToken cancellationToken)
        {
            try 
            {
                int offset = 0;
                ReadSize = 0;
                while(true)
                {
                    ArraySegment<byte> content = new(ReadBuffer, offset, ReadBuffer.Length - offset);
                    WebSocketReceiveResult result = await Socket!.ReceiveAsync(content, cancellationToken);
                    if(result.MessageType == WebSocketMessageType.Close) {
                        // A close frame from the peer ends reading as end of stream; binary
                        // messages are rejected.
                        throw new System.IO.EndOfStreamException();
                    } else if(result.MessageType != WebSocketMessageType.Text) {
                        throw new System.ApplicationException("Invalid message type");
                    }
                    ReadSize += result.Count;
                    if(result.EndOfMessage) {
                        break;
                    } 
                    offset += result.Count;
                    if(offset == ReadBuffer.Length)
                    {
                        // Grows only when a partial frame filled the buffer exactly. For example,
                        // a 3000-byte message fills the first 1024 bytes and the buffer grows to
                        // 3072. The remaining 1976 bytes then fit, giving ReadSize 3000.
                        Array.Resize(ref ReadBuffer, ReadBuffer.Length + 2048);
                    }
                }

                // Decoding waits for the whole message, so a multibyte character split across
                // frames still decodes correctly.
                return Encoding.UTF8.GetString(ReadBuffer, 0, ReadSize);
            } catch(Exception) 
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw;
            }
        }
    }
}
