/*
 * Carries one outgoing payload with its size, cancellation token and a completion source that
 * signals the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Tcp;

internal class MessageBusTcpMessage
{
    public Int32 Size { get; set; }
    public Byte[] Buffer { get; set; }
    public CancellationToken CancellationToken { get; set; }
    public TaskCompletionSource<Boolean> Tcs { get; set; }
}
