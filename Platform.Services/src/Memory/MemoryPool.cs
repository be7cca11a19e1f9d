/*
 * Recycles array-backed blocks. Returned blocks sit in a list sorted by length, with one FIFO
 * queue per length, and a request takes the smallest pooled block at least as long as asked or
 * else allocates a new one. Resize keeps a block that already fits; otherwise it swaps to a larger
 * pooled block, grows a MemoryOwner's array in place, or allocates. A block whose contents were
 * copied away goes back to the pool. A lock on AvailableItems guards the list and AvailableCount.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;

namespace Platform.Memory
{
	[Singleton(typeof(IMemoryPool<>))]
	public class MemoryPool<TType> : IMemoryPool<TType>
	{
		/// <summary>
		/// Static fields on a generic class are separate for each TType, so each element type has
		/// its own smallest allocation size.
		/// </summary>
		public static int BlockSize = 1024;

		private readonly ILogger Logger;
		private readonly SortedList<int, Queue<IMemoryOwner<TType>>> AvailableItems = new SortedList<int, Queue<IMemoryOwner<TType>>>();

		public int AvailableCount { get; private set; }

		public MemoryPool(ILogger<MemoryPool<TType>> logger)
		{
			Logger = logger;

			Logger.Debug($"Create new MemoryPool<{typeof(TType).Name}>");
		}

		private IMemoryOwner<TType> DequeueItem(int size)
		{
			// Keys are sorted, so on a miss the complement is the first larger length. For
			// example, with pooled lengths 1024 and 4096, a size of 2000 picks 4096.
			var index = AvailableItems.Keys.BinarySearch(size);

			if (index < 0)
				index = ~index;

			if (index >= AvailableItems.Count)
				return null;

			var queue = AvailableItems.Values[index];
			var item = queue.Dequeue();

			// Empty queues are dropped, so every key in the list always has at least one block.
			if (queue.Count == 0)
				AvailableItems.RemoveAt(index);

			AvailableCount--;

			return item;
		}

		private void EnqueueItem(IMemoryOwner<TType> item)
		{
			AvailableCount++;

			var index = AvailableItems.Keys.BinarySearch(item.Memory.Length);

			if (index >= 0)
			{
				AvailableItems.Values[index].Enqueue(item);
			}
			else
			{
				var queue = new Queue<IMemoryOwner<TType>>();
				queue.Enqueue(item);

				AvailableItems.Add(item.Memory.Length, queue);
			}
		}

		public IMemoryOwner<TType> Get()
			=> Get(BlockSize);

		public IMemoryOwner<TType> Get(int minimumSize)
		{
			lock (AvailableItems)
			{
				var item = DequeueItem(minimumSize);

				if (item != null)
				{
					Logger.Trace($"MemoryPool<{typeof(TType).Name}> get existing item for size {minimumSize}, {AvailableCount} in pool");
					return item;
				}

				Logger.Trace($"MemoryPool<{typeof(TType).Name}> get new item for size {minimumSize}, {AvailableCount} in pool");

				// New sizes are BlockSize times a power of two. With 1024, a request for 3000 goes
				// 1024, 2048, then 4096.
				var size = BlockSize;

				while (size < minimumSize)
				{
					size *= 2;
				}

				return new MemoryOwner<TType>(this, size);
			}
		}

		public void Return(IMemoryOwner<TType> owner)
		{
			lock (AvailableItems)
			{
				EnqueueItem(owner);
				Logger.Trace($"MemoryPool<{typeof(TType).Name}> returned item of size {owner.Memory.Length}, {AvailableCount} in pool");
			}
		}

		public IMemoryOwner<TType> Resize(IMemoryOwner<TType> previous, int minimumSize)
		{
			if (previous.Memory.Length >= minimumSize)
				return previous;

			var size = BlockSize;

			while (size < minimumSize)
			{
				size *= 2;
			}

			lock (AvailableItems)
			{
				// Any pooled block found here is at least minimumSize and so longer than previous,
				// which means the copy fits before previous is pooled.
				var item = DequeueItem(minimumSize);

				if (item != null)
				{
					previous.Memory.CopyTo(item.Memory);
					EnqueueItem(previous);

					Logger.Trace($"MemoryPool<{typeof(TType).Name}> swapped item for size {minimumSize}, {AvailableCount} in pool");

					return item;
				}

				// Array.Resize copies the contents, so the same owner comes back and nothing
				// enters the pool.
				if (previous is MemoryOwner<TType> owner)
				{
					owner.Resize(size);

					Logger.Trace($"MemoryPool<{typeof(TType).Name}> resized item for size {minimumSize}, {AvailableCount} in pool");

					return previous;
				}

				var newOwner = new MemoryOwner<TType>(this, size);

				previous.Memory.CopyTo(newOwner.Memory);
				EnqueueItem(previous);

				Logger.Trace($"MemoryPool<{typeof(TType).Name}> created item for size {minimumSize}, {AvailableCount} in pool");

				return newOwner;
			}
		}
	}
}
