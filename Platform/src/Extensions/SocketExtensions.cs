/*
 * Adds timeout- and cancellation-aware send, receive, accept, connect and disconnect helpers to
 * Socket, plus keep-alive and multicast setup. The synchronous overloads wait with Poll before the
 * blocking call and throw TimeoutException if the socket does not become ready in time. The
 * asynchronous overloads wrap the Begin/End pairs in a TaskCompletionSource. They abort a pending
 * operation by disposing the socket when the caller's token, or a timer token linked to it, is
 * cancelled. The resulting ObjectDisposedException is mapped to cancellation or TimeoutException
 * by ProcessAsyncResult inside the IO callback and by ProcessErrorsAsync around the whole call. A
 * socket whose operation was cancelled or timed out is disposed and cannot be used again.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Extensions;

public static class SocketExtensions
{
    [Obsolete("Use a timespan for timeout")]
    public static int Send(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, int timeout)
    {
        // Converts milliseconds to a TimeSpan. For example, -1 becomes Timeout.InfiniteTimeSpan
        // and skips the poll, while 0 polls without waiting and throws if the socket is not
        // writable at once.
        return socket.Send(buffer, offset, size, flags, TimeSpan.FromMilliseconds(timeout));
    }

    [Obsolete("Use a timespan for timeout")]
    public static int SendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, EndPoint endpoint, int timeout)
    {
        // Same millisecond conversion as Send, so -1 means wait forever before SendTo.
        return socket.SendTo(buffer, offset, size, flags, endpoint, TimeSpan.FromMilliseconds(timeout));
    }

    [Obsolete("Use a timespan for timeout")]
    public static int Receive(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, int timeout)
    {
        // Same millisecond conversion, so -1 means block in Receive with no poll first.
        return socket.Receive(buffer, offset, size, flags, TimeSpan.FromMilliseconds(timeout));
    }

    [Obsolete("Use a timespan for timeout")]
    public static int ReceiveFrom(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, ref EndPoint endpoint, int timeout)
    {
        // Same millisecond conversion; endpoint is passed by ref so the sender's address reaches
        // the caller.
        return socket.ReceiveFrom(buffer, offset, size, flags, ref endpoint, TimeSpan.FromMilliseconds(timeout));
    }

    public static int Send(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, TimeSpan timeout)
    {
        // Poll takes microseconds, so milliseconds are multiplied by 1000: a 2 second timeout
        // becomes Poll(2000000). The count must fit in an int, which holds about 2147 seconds. An
        // infinite timeout skips the poll entirely.
        if ((Timeout.InfiniteTimeSpan != timeout) && !socket.Poll((int)(timeout.TotalMilliseconds * 1000), SelectMode.SelectWrite))
        {
            throw new TimeoutException("Timeout sending socket data");
        }

        // The timeout only bounds the wait for writability; the Send call itself runs under the
        // socket's own blocking settings.
        return socket.Send(buffer, offset, size, flags);
    }

    public static int SendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, EndPoint endpoint, TimeSpan timeout)
    {
        // Same microsecond conversion and infinite-timeout bypass as Send, checked before the
        // datagram goes to endpoint.
        if ((Timeout.InfiniteTimeSpan != timeout) && !socket.Poll((int)(timeout.TotalMilliseconds * 1000), SelectMode.SelectWrite))
        {
            throw new TimeoutException("Timeout sending socket data");
        }

        return socket.SendTo(buffer, offset, size, flags, endpoint);
    }

    public static int Receive(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, TimeSpan timeout)
    {
        // SelectRead also reports ready when the peer has closed the connection, and Receive then
        // returns 0 instead of throwing.
        if ((Timeout.InfiniteTimeSpan != timeout) && !socket.Poll((int)(timeout.TotalMilliseconds * 1000), SelectMode.SelectRead))
        {
            throw new TimeoutException("Timeout receiving socket data");
        }
        return socket.Receive(buffer, offset, size, flags);
    }

    public static int ReceiveFrom(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, ref EndPoint endpoint, TimeSpan timeout)
    {
        // Waits for readability the same way before ReceiveFrom fills endpoint with the sender's
        // address.
        if ((Timeout.InfiniteTimeSpan != timeout) && !socket.Poll((int)(timeout.TotalMilliseconds * 1000), SelectMode.SelectRead))
        {
            throw new TimeoutException("Timeout receiving socket data");
        }
        return socket.ReceiveFrom(buffer, offset, size, flags, ref endpoint);
    }

    /// <summary>
    /// Runs an End* call inside the IO callback and moves its outcome onto tcs. timer tells a
    /// timeout apart from caller cancellation, because both reach the callback the same way: the
    /// socket was disposed and End* throws ObjectDisposedException.
    /// </summary>
    private static void ProcessAsyncResult<T>(TaskCompletionSource<T> tcs, CancellationTokenSource timer, Action action)
    {
        try
        {
            action();
        }
        catch (OperationCanceledException)
        {
            // The task ends as cancelled rather than faulted, so awaiting it throws
            // TaskCanceledException.
            tcs.SetCanceled();
        }
        catch (ObjectDisposedException)
        {
            /*
             we cannot check if the timer has been disposed, so lets assume it is a timeout
             inaccurate, but better than throwing a totally wrong exception
             */
            if (timer.IsCancellationRequested)
            {
                // The linked token disposed the socket because the timer fired. For example, with
                // a 5 second timeout and no caller cancellation, End* fails after 5 seconds and
                // the awaiting caller sees TimeoutException.
                tcs.SetException(new TimeoutException());
            }
            else
            {
                // The timer has not fired, so the disposal came from the caller's token or from
                // outside, and is reported as cancellation.
                tcs.SetCanceled();
            }
        }
        catch (Exception e)
        {
            // Any other socket error, such as a SocketException from End*, faults the task with
            // the original exception.
            tcs.SetException(e);
        }
    }

    /// <summary>
    /// Variant for overloads without a timeout. A disposed socket can only mean cancellation or
    /// outside disposal, so ObjectDisposedException maps straight to a cancelled task.
    /// </summary>
    private static void ProcessAsyncResult<T>(TaskCompletionSource<T> tcs, Action action)
    {
        try
        {
            action();
        }
        catch (OperationCanceledException)
        {
            tcs.SetCanceled();
        }
        catch (ObjectDisposedException)
        {
            tcs.SetCanceled();
        }
        catch (Exception e)
        {
            tcs.SetException(e);
        }
    }

    /// <summary>
    /// Wraps the whole asynchronous operation to catch ObjectDisposedException thrown outside the
    /// callback. This happens when Begin* runs on a socket that is already disposed, for example
    /// because the token was cancelled before the call. TaskCanceledException from a cancelled tcs
    /// passes through untouched.
    /// </summary>
    private static async Task<T> ProcessErrorsAsync<T>(CancellationTokenSource timer, CancellationToken cancel, Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (ObjectDisposedException e)
        {
            if (cancel.IsCancellationRequested)
            {
                // The caller's token is checked first, so caller cancellation wins over a timeout
                // that fired at the same moment.
                throw new TaskCanceledException("Operation was canceled by disposing a socket", e);
            }

            if (timer?.IsCancellationRequested == true)
            {
                throw new TimeoutException("Operation has timed out by disposing a socket", e);
            }
            // Neither token explains the disposal, so the original exception is rethrown with its
            // stack trace intact.
            throw;
        }
    }

    private static async Task ProcessErrorsAsync(CancellationTokenSource timer, CancellationToken cancel, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (ObjectDisposedException e)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException("Operation was canceled by disposing a socket", e);
            }

            if (timer?.IsCancellationRequested == true)
            {
                throw new TimeoutException("Operation has timed out by disposing a socket", e);
            }
            throw;
        }
    }

    /// <summary>
    /// Sets TCP keep-alive on Windows through an IO control; on every other platform the call does
    /// nothing. Zero for timeout and interval is passed through unchanged to the IO control.
    /// </summary>
    public static void SetKeepAlive(this Socket socket, bool enable, int timeout = 0, int interval = 0) //actually set timeout and interval in millisec
    {
        // more info here: https://github.com/dotnet/docs/issues/29166
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // The IO control takes three consecutive 4-byte integers: on/off flag, idle time and
            // probe interval.
            byte[] keepAlive = new byte[12];
            // BitConverter writes in machine byte order. For example, enable=true, timeout=5000
            // puts the integer 1 in bytes 0-3 and 5000 in bytes 4-7.
            Array.Copy(BitConverter.GetBytes(enable ? 1 : 0), 0, keepAlive, 0, 4);
            Array.Copy(BitConverter.GetBytes(timeout), 0, keepAlive, 4, 4);
            Array.Copy(BitConverter.GetBytes(interval), 0, keepAlive, 8, 4);
            // The same array serves as input and output buffer; nothing is read back from it
            // afterwards.
            socket.IOControl(IOControlCode.KeepAliveValues, keepAlive, keepAlive);
        }
    }

    /// <summary>
    /// Receives asynchronously with cancellation only. If the token is already cancelled, Register
    /// runs the callback at once. The socket is then disposed before BeginReceive, and
    /// ProcessErrorsAsync turns the resulting ObjectDisposedException into TaskCanceledException.
    /// </summary>
    public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, CancellationToken cancellationToken = default)
    {
        // Cancellation disposes the socket, since that is the only way to abort a pending Begin
        // operation. The using ends the registration when the method returns, so a later cancel
        // cannot close a socket still in use.
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            // The socket is stored as the task's AsyncState so the callback can recover it.
            // RunContinuationsAsynchronously keeps the awaiting caller from running inline on the
            // IO completion thread when SetResult is called.
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            // tcs is passed as the Begin state, so the callback reads everything it needs from iar
            // instead of capturing locals.
            socket.BeginReceive(buffer, offset, count, flags, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, () => t.SetResult(s.EndReceive(iar)));
            }, tcs);
            // Completes only when the callback sets a result, cancellation or exception on tcs.
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Receives with both a timeout and a caller token. Either one firing disposes the socket, and
    /// the timer decides whether the failure is reported as a timeout.
    /// </summary>
    public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The countdown starts here, so the timeout covers the whole call, including the time
        // before BeginReceive.
        using var timer = new CancellationTokenSource(timeout);
        // The linked source is cancelled when either the timer or the caller's token is cancelled.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        // Registering on the linked token makes a timeout close the socket exactly like a
        // cancellation does.
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginReceive(buffer, offset, count, flags, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                // The timer is passed along so a disposal caused by the countdown becomes
                // TimeoutException instead of cancellation.
                ProcessAsyncResult(t, timer, () => t.SetResult(s.EndReceive(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Pairs the byte count with the sender's endpoint, because the async ReceiveFrom overloads
    /// cannot return a ref parameter.
    /// </summary>
    public struct ReceiveFromResult
    {
        public ReceiveFromResult(int count, EndPoint endPoint)
        {
            Count = count;
            EndPoint = endPoint;
        }

        public int Count { get; }
        public EndPoint EndPoint { get; }
    }

    /// <summary>
    /// Receives a datagram and reports both the byte count and who sent it, with cancellation
    /// disposing the socket as in ReceiveAsync.
    /// </summary>
    public static async Task<ReceiveFromResult> ReceiveFromAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<ReceiveFromResult>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);

            // BeginReceiveFrom needs an endpoint of the socket's address family. A wildcard
            // address with port 0 is used, IPv4 Any for InterNetwork sockets and IPv6 Any for any
            // other family.
            EndPoint endpoint =
                new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                    0);
            // endpoint is a local captured by the callback lambda, so the same variable is handed
            // to EndReceiveFrom later.
            socket.BeginReceiveFrom(buffer, offset, count, flags, ref endpoint, iar =>
                {
                    var t = (TaskCompletionSource<ReceiveFromResult>)iar.AsyncState;
                    var s = (Socket)t.Task.AsyncState;
                    ProcessAsyncResult(t, () =>
                    {
                        // EndReceiveFrom overwrites endpoint with the actual sender, and that
                        // value goes into the result.
                        var r = s.EndReceiveFrom(iar, ref endpoint);
                        t.SetResult(new ReceiveFromResult(r, endpoint));
                    });
                },
                tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Timeout variant of ReceiveFromAsync, using the same linked timer and caller token so either
    /// one aborts the receive.
    /// </summary>
    public static async Task<ReceiveFromResult> ReceiveFromAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<ReceiveFromResult>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Same wildcard endpoint chosen from the socket's address family as in the overload
            // without a timeout.
            EndPoint endpoint =
                new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                    0);
            socket.BeginReceiveFrom(buffer, offset, count, flags, ref endpoint
                ,
                iar =>
                {
                    var t = (TaskCompletionSource<ReceiveFromResult>)iar.AsyncState;
                    var s = (Socket)t.Task.AsyncState;
                    // With the timer passed in, a socket closed by the countdown ends in
                    // TimeoutException instead of cancellation.
                    ProcessAsyncResult(t, timer, () =>
                    {
                        var r = s.EndReceiveFrom(iar, ref endpoint);
                        t.SetResult(new ReceiveFromResult(r, endpoint));
                    });
                }
                , tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Sends asynchronously with cancellation only, using the same dispose-to-cancel pattern. The
    /// result is the byte count from EndSend.
    /// </summary>
    public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSend(buffer, offset, count, flags, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, () => t.SetResult(s.EndSend(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Timed send: the countdown and the caller token both close the socket, and the timer state
    /// picks the exception type.
    /// </summary>
    public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSend(buffer, offset, count, flags, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, timer, () => t.SetResult(s.EndSend(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Sends a datagram to endPoint. Cancellation disposes the socket and surfaces as
    /// TaskCanceledException.
    /// </summary>
    public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, EndPoint endPoint, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, () => t.SetResult(s.EndSendTo(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Timed SendTo using the same linked timer and caller token pattern as the other timeout
    /// overloads.
    /// </summary>
    public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count, SocketFlags flags, EndPoint endPoint, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, timer, () => t.SetResult(s.EndSendTo(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Accepts one incoming connection. Cancelling closes the listening socket itself, so no
    /// further connections can be accepted on it.
    /// </summary>
    public static async Task<Socket> AcceptAsync(this Socket socket, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<Socket>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginAccept(iar =>
            {
                var t = (TaskCompletionSource<Socket>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                // EndAccept returns the new connected socket, which belongs to the caller; the
                // listening socket stays open unless it was cancelled.
                ProcessAsyncResult(t, () => t.SetResult(s.EndAccept(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    public static async Task<Socket> AcceptAsync(this Socket socket, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<Socket>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginAccept(iar =>
            {
                var t = (TaskCompletionSource<Socket>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, timer, () => t.SetResult(s.EndAccept(iar)));
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    /// Connects to endpoint. The returned Task carries no value; cancellation disposes the socket
    /// being connected.
    /// </summary>
    public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginConnect(endpoint, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, () =>
                {
                    s.EndConnect(iar);
                    // TaskCompletionSource needs a result type, so an int marks completion;
                    // callers never see it through the non-generic Task.
                    t.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    /// Timed connect: if the connection is not made before the timeout, the socket is disposed and
    /// the caller gets TimeoutException.
    /// </summary>
    public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginConnect(endpoint, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, timer, () =>
                {
                    s.EndConnect(iar);
                    t.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    /// Disconnects the connection; reuseSocket is passed to BeginDisconnect, which decides whether
    /// the socket may be connected again. Cancellation still disposes it.
    /// </summary>
    public static async Task DisconnectAsync(this Socket socket, bool reuseSocket, CancellationToken cancellationToken = default)
    {
        using var c1 = cancellationToken.Register(() => socket.Dispose());
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginDisconnect(reuseSocket, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, () =>
                {
                    s.EndDisconnect(iar);
                    t.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    /// Timed disconnect, with the same timer-driven TimeoutException mapping as the other timeout
    /// overloads.
    /// </summary>
    public static async Task DisconnectAsync(this Socket socket, bool reuseSocket, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var c2 = cancel.Token.Register(() => socket.Dispose());
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(
                socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginDisconnect(reuseSocket, iar =>
            {
                var t = (TaskCompletionSource<int>)iar.AsyncState;
                var s = (Socket)t.Task.AsyncState;
                ProcessAsyncResult(t, timer, () =>
                {
                    s.EndDisconnect(iar);
                    t.SetResult(0);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    /// Binds the socket and joins a multicast group on the interface chosen by binding's address.
    /// For IPv4 the address selects the interface directly; for IPv6 the matching interface's index
    /// is used.
    /// </summary>
    public static void BindMulticast(this Socket socket, IPEndPoint binding, IPAddress multicast, bool exclusive)
    {
        // Address reuse and exclusive use are set before Bind, because they only affect binding.
        // Passing exclusive=false lets several sockets share the multicast port.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !exclusive);
        // ExclusiveAddressUse can only be changed on an unbound socket, so it also has to come
        // before Bind.
        socket.ExclusiveAddressUse = exclusive;

        //bind to the multicast port
        socket.Bind(binding);

        //join the multicast group
        if (multicast.AddressFamily == AddressFamily.InterNetwork)
        {
            // Joins the group on the interface that owns binding.Address rather than letting the
            // system pick one.
            var option = new MulticastOption(multicast, binding.Address);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, option);
            // Outgoing multicast leaves through the same interface, given as the raw address
            // bytes.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, binding.Address.GetAddressBytes());
        }
        else
        {
            // IPv6 membership is keyed by interface index, so the interface owning the bound
            // address is looked up first.
            var n = binding.Address.GetNetworkInterface();
            var index = n.GetIPProperties().GetIPv6Properties().Index;
            var option = new IPv6MulticastOption(multicast, index);
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, option);
            // The same index selects the outgoing interface, mirroring the IPv4 branch.
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, index);
        }
    }

    /// <summary>
    /// Finds the network interface behind the socket's local address. The socket must be bound with
    /// an IP endpoint: for an unbound socket LocalEndPoint is null, and reading Address through it
    /// throws NullReferenceException.
    /// </summary>
    public static NetworkInterface GetNetworkInterface(this Socket socket)
    {
        return ((IPEndPoint)socket.LocalEndPoint).Address.GetNetworkInterface();
    }
}
