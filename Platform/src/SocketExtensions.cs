/*
 * Wraps a .NET Socket with blocking calls that give up after a timeout, and with Task-based async
 * calls built on the Begin/End pattern that can be cancelled or time out. The blocking variants
 * poll the socket for readiness first and throw TimeoutException if it never becomes ready. The
 * async variants register a callback on the caller's token, or on that token linked with a timer,
 * and the callback disposes the socket. The pending Begin operation then fails in its End call,
 * and ProcessAsyncResult and ProcessErrorsAsync turn that failure into a cancelled task or a
 * TimeoutException, so a cancelled or timed-out async call leaves the socket disposed. The class
 * also sets Windows keep-alive values, binds and joins multicast groups, and finds the network
 * interface of a bound socket.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Platform;

/// <summary>
///     Socket extension let you perform cancellable operations
/// </summary>
public static class SocketExtensions
{
    /// <summary>
    /// Result of ReceiveFromAsync, pairing the byte count with the sender's endpoint in one task
    /// result.
    /// </summary>
    public struct ReceiveFromResult
    {
        /// <summary>
        /// Stores both values unchanged; the struct exposes them read-only afterwards.
        /// </summary>
        public ReceiveFromResult(int count, EndPoint endPoint)
        {
            this.Count = count;
            this.EndPoint = endPoint;
        }

        /// <summary>
        /// Bytes written into the caller's buffer, as returned by EndReceiveFrom.
        /// </summary>
        public int Count { get; }
        /// <summary>
        /// Sender's endpoint as filled in by EndReceiveFrom.
        /// </summary>
        public EndPoint EndPoint { get; }
    }

    /// <summary>
    /// Forwards milliseconds to the TimeSpan overload: 1500 becomes 1.5 seconds, and -1 becomes a
    /// value equal to Timeout.InfiniteTimeSpan, so it skips the poll and behaves like a plain
    /// blocking Send.
    /// </summary>
    [Obsolete("Use a timespan for timeout")]
    public static int Send(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, int timeout) =>
        socket.Send(buffer, offset, size, flags, TimeSpan.FromMilliseconds(timeout));

    /// <summary>
    /// Same millisecond-to-TimeSpan forwarding as Send, so -1 again means no deadline.
    /// </summary>
    [Obsolete("Use a timespan for timeout")]
    public static int SendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags,
        EndPoint endpoint, int timeout) =>
        socket.SendTo(buffer, offset, size, flags, endpoint, TimeSpan.FromMilliseconds(timeout));

    /// <summary>
    /// Same millisecond-to-TimeSpan forwarding; -1 waits indefinitely for data.
    /// </summary>
    [Obsolete("Use a timespan for timeout")]
    public static int Receive(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, int timeout) =>
        socket.Receive(buffer, offset, size, flags, TimeSpan.FromMilliseconds(timeout));

    /// <summary>
    /// Same millisecond-to-TimeSpan forwarding; the ref endpoint is passed through so the caller
    /// receives the sender's address.
    /// </summary>
    [Obsolete("Use a timespan for timeout")]
    public static int ReceiveFrom(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags,
        ref EndPoint endpoint, int timeout) =>
        socket.ReceiveFrom(buffer, offset, size, flags, ref endpoint, TimeSpan.FromMilliseconds(timeout));

    /// <summary>
    /// Waits for the socket to become writable before sending. Poll takes microseconds, so a 2
    /// second timeout becomes 2000 ms * 1000 = 2,000,000. If the wait runs out, TimeoutException is
    /// thrown and nothing is sent.
    /// </summary>
    public static int Send(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, TimeSpan timeout)
    {
        if (timeout != Timeout.InfiniteTimeSpan && !socket.Poll((int)(timeout.TotalMilliseconds * 1000),
                SelectMode.SelectWrite))
        {
            throw new TimeoutException("Timeout sending socket data");
        }

        // The poll only checks readiness; this Send is an ordinary blocking call with no deadline
        // of its own.
        return socket.Send(buffer, offset, size, flags);
    }

    /// <summary>
    /// Same writability poll as Send, then a datagram-style send to the given endpoint.
    /// </summary>
    public static int SendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags,
        EndPoint endpoint, TimeSpan timeout)
    {
        if (timeout != Timeout.InfiniteTimeSpan && !socket.Poll((int)(timeout.TotalMilliseconds * 1000),
                SelectMode.SelectWrite))
        {
            throw new TimeoutException("Timeout sending socket data");
        }

        return socket.SendTo(buffer, offset, size, flags, endpoint);
    }

    /// <summary>
    /// Waits for readability. Poll also reports a socket as readable when the peer has closed the
    /// connection, in which case Receive returns 0 rather than the call timing out.
    /// </summary>
    public static int Receive(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags,
        TimeSpan timeout)
    {
        if (timeout != Timeout.InfiniteTimeSpan && !socket.Poll((int)(timeout.TotalMilliseconds * 1000),
                SelectMode.SelectRead))
        {
            throw new TimeoutException("Timeout receiving socket data");
        }

        return socket.Receive(buffer, offset, size, flags);
    }

    /// <summary>
    /// Same readability poll as Receive; ReceiveFrom then overwrites the ref endpoint with the
    /// sender's address.
    /// </summary>
    public static int ReceiveFrom(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags,
        ref EndPoint endpoint, TimeSpan timeout)
    {
        if (timeout != Timeout.InfiniteTimeSpan && !socket.Poll((int)(timeout.TotalMilliseconds * 1000),
                SelectMode.SelectRead))
        {
            throw new TimeoutException("Timeout receiving socket data");
        }

        return socket.ReceiveFrom(buffer, offset, size, flags, ref endpoint);
    }

    /// <summary>
    /// Runs the End call together with its SetResult. Any exception, typically from End after the
    /// socket was disposed, completes the task instead. An expired timer is checked first and gives
    /// TimeoutException, so when both timer and caller token have fired, timeout wins. Otherwise a
    /// cancelled caller token marks the task cancelled, and anything else is passed on unchanged.
    /// </summary>
    private static void ProcessAsyncResult<T>(TaskCompletionSource<T> tcs, CancellationTokenSource timer,
        CancellationToken cancellationToken, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            if (timer.IsCancellationRequested) tcs.SetException(new TimeoutException());
            else if (cancellationToken.IsCancellationRequested) tcs.SetCanceled();
            else tcs.SetException(e);
        }
    }

    /// <summary>
    /// Same as the overload above but without a timer, for the overloads that accept only a
    /// cancellation token.
    /// </summary>
    private static void ProcessAsyncResult<T>(TaskCompletionSource<T> tcs, CancellationToken cancellationToken,
        Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            if (cancellationToken.IsCancellationRequested) tcs.SetCanceled();
            else tcs.SetException(e);
        }
    }

    /// <summary>
    /// Wraps the whole operation, including the synchronous Begin call and the await on its task.
    /// Only SocketException with OperationAborted and ObjectDisposedException are translated; all
    /// other exceptions pass through. Here the caller's token is checked before the timer, and a
    /// null timer counts as not expired through the ?. and ?? operators.
    /// </summary>
    private static async Task<T> ProcessErrorsAsync<T>(CancellationTokenSource timer, CancellationToken cancel,
        Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException("Operation was canceled by a thread exit", e);
            }

            if (timer?.IsCancellationRequested ?? false)
            {
                throw new TimeoutException("Operation has timed out by a thread exit", e);
            }

            // Rethrowing with throw; keeps the original exception and stack trace when neither the
            // caller's token nor the timer fired.
            throw;
        }
        catch (ObjectDisposedException e)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException("Operation was canceled by disposing a socket", e);
            }

            if (timer?.IsCancellationRequested ?? false)
            {
                throw new TimeoutException("Operation has timed out by disposing a socket", e);
            }

            throw;
        }
    }

    /// <summary>
    /// Non-generic twin of the method above, used by ConnectAsync and DisconnectAsync, with the
    /// same translation rules and the same order of checks.
    /// </summary>
    private static async Task ProcessErrorsAsync(CancellationTokenSource timer, CancellationToken cancel,
        Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException("Operation was canceled by a thread exit", e);
            }

            if (timer?.IsCancellationRequested ?? false)
            {
                throw new TimeoutException("Operation has timed out by a thread exit", e);
            }
            else throw;
        }
        catch (ObjectDisposedException e)
        {
            if (cancel.IsCancellationRequested)
            {
                throw new TaskCanceledException("Operation was canceled by disposing a socket", e);
            }

            if (timer?.IsCancellationRequested ?? false)
            {
                throw new TimeoutException("Operation has timed out by disposing a socket", e);
            }
            else throw;
        }
    }

    /// <summary>
    ///     Keeping TCP socket enabled
    /// </summary>
    public static void SetKeepAlive(this Socket socket, bool enable, int timeout = 0, int interval = 0)
    {
        // Acts only on Windows; on any other platform the method returns without touching the
        // socket, even when enable is false.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // Builds three 4-byte fields in order: on/off flag, timeout and interval, each in
            // machine byte order from BitConverter. For example, enable true, 5000 and 1000 put 1
            // in bytes 0–3, 5000 in bytes 4–7 and 1000 in bytes 8–11.
            var keepAlive = new byte[sizeof(uint) * 3];
            Array.Copy(BitConverter.GetBytes(enable ? 1 : 0), 0, keepAlive, 0, 4);
            Array.Copy(BitConverter.GetBytes(timeout), 0, keepAlive, 4, 4);
            Array.Copy(BitConverter.GetBytes(interval), 0, keepAlive, 8, 4);
            // The same array is passed as both input and output buffer of the control call.
            socket.IOControl(IOControlCode.KeepAliveValues, keepAlive, keepAlive);
        }
    }

    /// <summary>
    ///     Receives data from the socket
    /// </summary>
    public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, CancellationToken cancellationToken = default)
    {
        // Disposing the socket is how cancellation reaches the pending BeginReceive. The
        // registration is disposed when the method returns, so a token cancelled after completion
        // no longer closes the socket.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        // No timer exists in this overload, so null is passed and only the caller's token is
        // considered when translating errors.
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            // The socket is stored as the task's AsyncState and the completion source is passed as
            // the Begin state, so the callback can recover both. RunContinuationsAsynchronously
            // keeps the awaiting code from running inline on the I/O callback thread inside
            // SetResult.
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginReceive(buffer, offset, count, flags,
                asyncResult =>
                {
                    var castedTcs = (TaskCompletionSource<int>)asyncResult.AsyncState;
                    var castedSocket = (Socket)castedTcs.Task.AsyncState;
                    // After a cancellation EndReceive throws because the socket is gone, and
                    // ProcessAsyncResult turns that into a cancelled task.
                    ProcessAsyncResult(castedTcs, cancellationToken,
                        () => { castedTcs.SetResult(castedSocket.EndReceive(asyncResult)); });
                }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Receives data from the socket over specified timeout
    /// </summary>
    public static async Task<int> ReceiveAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The timer starts counting when it is constructed, so the timeout covers the whole call,
        // including the Begin call.
        using var timer = new CancellationTokenSource(timeout);
        // The linked token fires when either the timer expires or the caller cancels, and the
        // registration below disposes the socket in both cases.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        // Null is passed as the timer here; timeout translation happens in the callback, where
        // ProcessAsyncResult receives the real timer.
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginReceive(buffer, offset, count, flags,
                asyncResult =>
                {
                    var castedTcs = (TaskCompletionSource<int>)asyncResult.AsyncState;
                    var castedSocket = (Socket)castedTcs.Task.AsyncState;
                    // Because the timer is checked before the caller's token, an expired timeout
                    // yields TimeoutException even if the caller also cancelled.
                    ProcessAsyncResult(castedTcs, timer, cancellationToken,
                        () => { castedTcs.SetResult(castedSocket.EndReceive(asyncResult)); });
                }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Receives data and endpoint from the socket.
    /// </summary>
    public static async Task<ReceiveFromResult> ReceiveFromAsync(this Socket socket, byte[] buffer, int offset,
        int count, SocketFlags flags, CancellationToken cancellationToken = default)
    {
        // As in ReceiveAsync, cancelling disposes the socket and the registration ends when the
        // method returns.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<ReceiveFromResult>(socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            EndPoint endpoint =
                new IPEndPoint(
                    socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
            socket.BeginReceiveFrom(buffer, offset, count, flags, ref endpoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<ReceiveFromResult>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken,
                    () =>
                    {
                        // The endpoint is a captured local variable; EndReceiveFrom overwrites it
                        // with the sender's address, which is then packed into the result.
                        var read = castedSocket.EndReceiveFrom(iar, ref endpoint);
                        castedTcs.SetResult(new ReceiveFromResult(read, endpoint));
                    });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Receives data and endpoint from the socket. Supports specified timeout for operation.
    /// </summary>
    public static async Task<ReceiveFromResult> ReceiveFromAsync(this Socket socket, byte[] buffer, int offset,
        int count, SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Same timer and linked-token arrangement as the timed ReceiveAsync, so either expiry or
        // cancellation disposes the socket.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<ReceiveFromResult>(socket,
                TaskCreationOptions.RunContinuationsAsynchronously);
            EndPoint endpoint =
                new IPEndPoint(
                    socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
            socket.BeginReceiveFrom(buffer, offset, count, flags, ref endpoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<ReceiveFromResult>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                // The timer is checked first, so expiry gives TimeoutException and the sender
                // endpoint is never reported.
                ProcessAsyncResult(castedTcs, timer, cancellationToken,
                    () =>
                    {
                        var read = castedSocket.EndReceiveFrom(iar, ref endpoint);
                        castedTcs.SetResult(new ReceiveFromResult(read, endpoint));
                    });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Sends data to the socket.
    /// </summary>
    public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, CancellationToken cancellationToken = default)
    {
        // Cancellation disposes the socket, which makes EndSend throw; after a cancelled send the
        // socket cannot be used again.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            // The task result is the byte count returned by EndSend.
            socket.BeginSend(buffer, offset, count, flags, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndSend(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Sends data to the socket over specified timeout.
    /// </summary>
    public static async Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The timeout starts at construction and, through the linked token, disposes the socket
        // when it expires.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSend(buffer, offset, count, flags, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                // Timer first, then caller token, decides between TimeoutException and a cancelled
                // task.
                ProcessAsyncResult(castedTcs, timer, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndSend(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Sends data to the specified endpoint.
    /// </summary>
    public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, EndPoint endPoint, CancellationToken cancellationToken = default)
    {
        // Same dispose-on-cancel registration as SendAsync, scoped to this call.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            // The endpoint is passed straight to BeginSendTo; the result is the byte count from
            // EndSendTo.
            socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndSendTo(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Sends data to the specified endpoint over specified timeout.
    /// </summary>
    public static async Task<int> SendToAsync(this Socket socket, byte[] buffer, int offset, int count,
        SocketFlags flags, EndPoint endPoint, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Same timer and linked-token pattern as the other timed overloads.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginSendTo(buffer, offset, count, flags, endPoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, timer, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndSendTo(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Accepts an incoming connection.
    /// </summary>
    public static async Task<Socket> AcceptAsync(this Socket socket, CancellationToken cancellationToken = default)
    {
        // Cancelling disposes the listening socket itself, so no further connections can be
        // accepted on it afterwards.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            // The task result is the new connected socket returned by EndAccept; the caller owns
            // it and must dispose it.
            var tcs = new TaskCompletionSource<Socket>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginAccept(iar =>
            {
                var castedTcs = (TaskCompletionSource<Socket>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndAccept(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Accepts an incoming connection over specified timeout.
    /// </summary>
    public static async Task<Socket> AcceptAsync(this Socket socket, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // A timeout here also disposes the listening socket, ending all further accepts on it.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        return await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<Socket>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginAccept(iar =>
            {
                var castedTcs = (TaskCompletionSource<Socket>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, timer, cancellationToken,
                    () => { castedTcs.SetResult(castedSocket.EndAccept(iar)); });
            }, tcs);
            return await tcs.Task;
        });
    }

    /// <summary>
    ///     Begins an asynchronous request for a connection to a network endpoint.
    /// </summary>
    public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint,
        CancellationToken cancellationToken = default)
    {
        // Cancelling disposes the socket, so a cancelled connect leaves it unusable.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            // An int-typed completion source serves only as a completion signal; the value set
            // later is never read, because the method returns a plain Task.
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginConnect(endpoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken, () =>
                {
                    castedSocket.EndConnect(iar);
                    castedTcs.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    ///     Begins an asynchronous request for a connection to a network endpoint over specified timeout.
    /// </summary>
    public static async Task ConnectAsync(this Socket socket, IPEndPoint endpoint, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Timer and caller token are linked so either one disposes the socket and aborts the
        // pending connect.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginConnect(endpoint, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                // EndConnect throws on failure or after disposal, and ProcessAsyncResult maps that
                // failure to a timeout, a cancellation or the original error.
                ProcessAsyncResult(castedTcs, timer, cancellationToken, () =>
                {
                    castedSocket.EndConnect(iar);
                    castedTcs.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    ///     Closes the socket connection and allows for reuse of the socket.
    /// </summary>
    public static async Task DisconnectAsync(this Socket socket, bool reuseSocket,
        CancellationToken cancellationToken = default)
    {
        // Cancelling disposes the socket, so reuseSocket has no effect once a disconnect is
        // cancelled.
        using var cancelRegistration = cancellationToken.Register(() => { socket.Dispose(); });
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            // reuseSocket is passed through to BeginDisconnect unchanged.
            socket.BeginDisconnect(reuseSocket, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, cancellationToken, () =>
                {
                    castedSocket.EndDisconnect(iar);
                    castedTcs.SetResult(1);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    ///     Closes the socket connection and allows for reuse of the socket over specified timeout.
    /// </summary>
    public static async Task DisconnectAsync(this Socket socket, bool reuseSocket, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Same timer and linked-token pattern; expiry disposes the socket, so the socket cannot be
        // reused after a timeout.
        using var timer = new CancellationTokenSource(timeout);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, cancellationToken);
        using var cancelRegistration = cancel.Token.Register(() => { socket.Dispose(); });
        await ProcessErrorsAsync(null, cancellationToken, async () =>
        {
            var tcs = new TaskCompletionSource<int>(socket, TaskCreationOptions.RunContinuationsAsynchronously);
            socket.BeginDisconnect(reuseSocket, iar =>
            {
                var castedTcs = (TaskCompletionSource<int>)iar.AsyncState;
                var castedSocket = (Socket)castedTcs.Task.AsyncState;
                ProcessAsyncResult(castedTcs, timer, cancellationToken, () =>
                {
                    castedSocket.EndDisconnect(iar);
                    // The value is discarded in the same way as in the untimed overload; only
                    // completion matters.
                    castedTcs.SetResult(0);
                });
            }, tcs);
            await tcs.Task;
        });
    }

    /// <summary>
    ///     Binds multicast UDP socket (IPv4 or IPv6) to the specified bind address and multicast address.
    /// </summary>
    /// <param name="socket">Socket to bind</param>
    /// <param name="binding">Socket bind endpoint (IP address can be either IPv4 or IPv6 in multicast group range)</param>
    /// <param name="multicast">Multicast group</param>
    /// <param name="exclusive">True to allow a single bind multicast socket, false to allow multiple shared binds</param>
    public static void BindMulticast(this Socket socket, IPEndPoint binding, IPAddress multicast, bool exclusive)
    {
        // Address reuse is the inverse of the exclusive flag, set before binding.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !exclusive);

        // Setup socket options
        socket.ExclusiveAddressUse = exclusive;

        // Bind multicast socket
        socket.Bind(binding);

        // Setup multicast interface on correct network interface
        if (multicast.AddressFamily == AddressFamily.InterNetwork)
        {
            // The IPv4 membership joins the group on the interface that owns the bound local
            // address.
            var mreq = new MulticastOption(multicast, binding.Address);
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, mreq);
            // Set extra option to avoid ip route to multicast address
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                binding.Address.GetAddressBytes());
        }
        else
        {
            // IPv6 membership and the outgoing interface are identified by interface index, looked
            // up from the network interface found for the bound address.
            var ipv6Properties = binding.Address.GetNetworkInterface().GetIPProperties().GetIPv6Properties();
            var mreq = new IPv6MulticastOption(multicast, ipv6Properties.Index);
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, mreq);
            // Set extra option to avoid ip route to multicast address
            socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface,
                ipv6Properties.Index);
        }
    }

    /// <summary>
    ///     Get network interface by the binded socket
    /// </summary>
    public static NetworkInterface GetNetworkInterface(this Socket socket)
    {
        // Requires a bound socket whose local endpoint is an IPEndPoint. The ! only silences the
        // nullable warning, so an unbound socket, whose LocalEndPoint is null, fails when the
        // address is read.
        return ((IPEndPoint)socket.LocalEndPoint!).Address.GetNetworkInterface();
    }
}
