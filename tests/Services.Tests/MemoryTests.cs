/*
 * Checks the byte memory pool from the container, the buffer that appends into pooled memory and
 * the stream that writes into it. The pool is expected to round each request up to a power of two,
 * give 1024 by default, and keep disposed owners for reuse. AvailableCount tells the tests when an
 * owner has gone back to the pool.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Memory;

namespace Services.Tests;

public class MemoryTests
{
    [Fact]
    public void Pool_GrowsByPowersOfTwoAndReusesReturnedOwners()
    {
        using var provider = ServicesProvider.Create();
        var pool = provider.GetRequiredService<IMemoryPool<byte>>();

        // A request for 3000 rounds up to 4096, the next power of two.
        var owner = pool.Get(3000);
        Assert.Equal(4096, owner.Memory.Length);
        Assert.Equal(1024, pool.Get().Memory.Length);

        owner.Dispose();
        Assert.Equal(1, pool.AvailableCount);
        // The returned 4096-byte owner is large enough for 2000, so it is handed out again. Once
        // it is taken, the next request for 2000 gets a fresh 2048.
        Assert.Same(owner, pool.Get(2000));
        Assert.Equal(0, pool.AvailableCount);
        Assert.Equal(2048, pool.Get(2000).Memory.Length);
    }

    [Fact]
    public void Pool_ResizeKeepsContent_AndBufferAppends()
    {
        using var provider = ServicesProvider.Create();
        var pool = provider.GetRequiredService<IMemoryPool<byte>>();

        var owner = pool.Get(4);
        owner.Memory.Span[0] = 7;
        // 5000 rounds up to 8192, and the byte written before the resize must still be there.
        var larger = pool.Resize(owner, 5000);
        Assert.Equal(8192, larger.Memory.Length);
        Assert.Equal(7, larger.Memory.Span[0]);

        using var buffer = new MemoryBuffer<byte>(pool, new byte[] { 1, 2 });
        buffer.Append(pool, new byte[] { 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Memory.ToArray());
    }

    [Fact]
    public void Buffer_DisposedTwice_ReturnsItsOwnerOnce()
    {
        using var provider = ServicesProvider.Create();
        var pool = provider.GetRequiredService<IMemoryPool<byte>>();

        var buffer = new MemoryBuffer<byte>(pool, new byte[] { 1, 2 });
        buffer.Dispose();
        buffer.Dispose();

        // If the double dispose had returned the owner twice, these two Gets could hand out the
        // same owner.
        Assert.NotSame(pool.Get(2), pool.Get(2));
    }

    [Fact]
    public void Stream_WritesPastTheBlock_SeeksAndReadsBack_ThenReturnsItsOwner()
    {
        using var provider = ServicesProvider.Create();
        var pool = provider.GetRequiredService<IMemoryPool<byte>>();
        var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var stream = new MemoryPoolStream(pool);

        stream.Write(data, 0, data.Length);
        Assert.Equal(3000, stream.Length);

        stream.Seek(0, SeekOrigin.Begin);
        var read = new byte[4000];
        Assert.Equal(3000, stream.Read(read, 0, read.Length));
        Assert.Equal(data, read[..3000]);
        Assert.Equal(0, stream.Read(read, 0, 10));

        // Seeking from the end gives 3000 - 10 = 2990. Setting Position to 5000 then extends
        // Length to 5000.
        Assert.Equal(2990, stream.Seek(-10, SeekOrigin.End));
        stream.Position = 5000;
        Assert.Equal(5000, stream.Length);
        using (var copy = stream.GetBuffer())
            Assert.Equal(data, copy.Memory[..3000].ToArray());

        var available = pool.AvailableCount;
        stream.Dispose();
        // Disposing the stream returns exactly one owner, and any later use throws
        // ObjectDisposedException.
        Assert.Equal(available + 1, pool.AvailableCount);
        Assert.Throws<ObjectDisposedException>(() => stream.Length);
    }
}
