/*
 * Pairs a pooled owner with a view of only its used length, because pooled blocks are often longer
 * than the data. Append grows the block through the pool and keeps the existing contents. Dispose
 * releases the owner, and a MemoryOwner returns itself to its pool.
 */
using System;
using System.Buffers;

namespace Platform.Memory
{
	public class MemoryBuffer<TType> : IDisposable
	{
		public IMemoryOwner<TType> Owner { get; private set; }
		public Memory<TType> Memory { get; private set; }

		public MemoryBuffer(IMemoryOwner<TType> owner)
		{
			Owner = owner;
			Memory = owner.Memory;
		}

		public MemoryBuffer(IMemoryOwner<TType> owner, int size)
		{
			Owner = owner;
			Memory = owner.Memory.Slice(0, size);
		}

		public MemoryBuffer(IMemoryPool<TType> pool, ReadOnlySpan<TType> span)
		{
			Owner = pool.Get(span.Length);
			Memory = Owner.Memory.Slice(0, span.Length);

			span.CopyTo(Owner.Memory.Span);
		}

		public void Append(IMemoryPool<TType> pool, ReadOnlySpan<TType> span)
		{
			var length = Memory.Length;

			// MemoryPool.Resize may return a different owner after pooling the old one, so only
			// the returned owner is kept.
			Owner = pool.Resize(Owner, length + span.Length);
			Memory = Owner.Memory.Slice(0, length + span.Length);

			span.CopyTo(Memory.Span.Slice(length, span.Length));
		}

		public void Dispose()
		{
			var owner = Owner;
			// Owner is cleared before disposing, so a second Dispose does nothing.
			Owner = null;
			owner?.Dispose();
		}
	}
}
