/*
 * Holds a byte buffer with a count of bytes used, a cancellation token and a completion source
 * that reports a bool outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Ws
{
    class MessageBusWsMessage
    {
        public int Size { get; set; }

        public byte[]? Buffer { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public TaskCompletionSource<bool>? Tcs { get; set; }
    }
}
