/*
 * Stands in for an HTTP body stream, passing every read and write through to the original stream
 * and copying the bytes into a pooled buffer, up to a size limit. GetBody returns the captured
 * bytes as UTF-8 text. The constructor swaps this wrapper into ActualStream and Dispose swaps the
 * original back.
 */
using Microsoft.AspNetCore.Http;
using Platform.Memory;
using System.Text;

namespace Platform.Asp.RequestLogger;

internal abstract class HttpLoggerStream : Stream
{
    protected readonly Stream OriginalStream;
    protected readonly HttpContext? Context;
    private readonly IMemoryPool<byte>? MemoryPool;
    private MemoryBuffer<byte>? Body;
    private int MaximumSize;

    protected abstract Stream ActualStream { get; set; }

    /// <summary>
    /// ActualStream is read here, before the derived constructor body runs, so the derived getter
    /// can rely only on fields set by this constructor, such as Context.
    /// </summary>
    public HttpLoggerStream(HttpContext? context, IMemoryPool<byte>? pool, int maximumSize)
    {
        MemoryPool = pool;
        Context = context;
        MaximumSize = maximumSize;
        OriginalStream = ActualStream;
        if (IsLogable()) ActualStream = this;
    }

    /// <summary>
    /// Requests whose Connection header has the value "Upgrade" are passed through without the
    /// wrapper.
    /// </summary>
    protected virtual bool IsLogable()
    {
        if (OriginalStream == null) return false;
        if (Context!.Request.Headers.Connection.Any(v => v == "Upgrade")) return false;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            if (Body != null) Body.Dispose();
            // The original is restored only if this wrapper is still in place, so a stream set in
            // the meantime is not replaced.
            if (OriginalStream != null && ActualStream == this) ActualStream = OriginalStream;
        }
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => OriginalStream.Length;
    public override long Position { get => OriginalStream.Position; set => throw new NotImplementedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotImplementedException();
    public override void SetLength(long value) => throw new NotImplementedException();

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        var read = await OriginalStream.ReadAsync(buffer, offset, count, cancellationToken);
        CopyToLoggingBuffer(buffer, offset, read);
        return read;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = OriginalStream.Read(buffer, offset, count);
        CopyToLoggingBuffer(buffer, offset, read);
        return read;
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        await OriginalStream.WriteAsync(buffer, offset, count, cancellationToken);
        CopyToLoggingBuffer(buffer, offset, count);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        OriginalStream.Write(buffer, offset, count);
        CopyToLoggingBuffer(buffer, offset, count);
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => OriginalStream.FlushAsync(cancellationToken);

    public override void Flush()
    {
        OriginalStream.Flush();
    }

    /// <summary>
    /// Returns null when nothing was captured, either because no bytes flowed or because the stream
    /// was never swapped in.
    /// </summary>
    public virtual string? GetBody()
    {
        if (Body == null) return null;
        return Encoding.UTF8.GetString(Body.Memory.Span);
    }

    private void CopyToLoggingBuffer(byte[] buffer, int offset, int count)
    {
        var used = Body == null ? 0 : Body.Memory.Length;
        // A MaximumSize of zero or less means no limit. With a limit of 1000 and 900 bytes already
        // held, a 300-byte write copies only 100 bytes, and later writes get count 0 and stop
        // here.
        if (MaximumSize > 0) count = Math.Min(MaximumSize - used, count);
        if (count <= 0) return;
        var values = buffer[offset..(offset + count)];
        if (Body == null) Body = new MemoryBuffer<byte>(MemoryPool!, values);
        else Body.Append(MemoryPool!, values);
    }
}
