/*
 * An array-backed owner that MemoryPool creates. Resize grows the array and keeps its contents,
 * and Dispose hands the owner back to its pool rather than freeing anything.
 */
using System;
using System.Buffers;

namespace Platform.Memory
{
	internal class MemoryOwner<TType> : IMemoryOwner<TType>
	{
		private readonly MemoryPool<TType> Pool;
		private TType[] Data;

		public Memory<TType> Memory { get; private set; }

		public MemoryOwner(MemoryPool<TType> pool, int size)
		{
			Pool = pool;

			Data = new TType[size];
			Memory = new Memory<TType>(Data);
		}

		internal void Resize(int size)
		{
			Array.Resize(ref Data, size);
			Memory = new Memory<TType>(Data);
		}

		public void Dispose()
			=> Pool.Return(this);
	}
}
