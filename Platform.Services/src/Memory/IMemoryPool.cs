/*
 * Contract for renting blocks of at least a given size, growing a rented block, and handing it
 * back.
 */
using System;
using System.Buffers;

namespace Platform.Memory
{
	public interface IMemoryPool<TType>
	{
		IMemoryOwner<TType> Get();
		IMemoryOwner<TType> Get(int minimumSize);

		IMemoryOwner<TType> Resize(IMemoryOwner<TType> previous, int minimumSize);

		void Return(IMemoryOwner<TType> owner);
	}
}
