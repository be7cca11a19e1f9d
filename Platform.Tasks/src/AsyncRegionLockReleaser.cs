using System;


namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a releaser for a lock that, when disposed, releases the lock.
	/// </para>
	/// </summary>
	internal class AsyncRegionLockReleaser<TRegion> : IDisposable
	{
		/// <summary>
		/// The owning lock; every release goes back to it, so one releaser frees exactly one
		/// acquisition.
		/// </summary>
		private AsyncRegionLock<TRegion> _RegionLock;

		private TRegion _Region;
		private AsyncLockType _Type;
		/// <summary>
		/// Tells the two constructors apart, since a default TRegion cannot mark "no region" for
		/// value types.
		/// </summary>
		private bool _HasRegion;


		/// <summary>
		/// <para>
		/// Constructs an instance that will release the specified lock on disposal.
		/// </para>
		/// </summary>
		/// <param name="regionLock">The lock that will be released. May not be <c>null</c>.</param>
		/// <param name="type">Type of lock.</param>
		internal AsyncRegionLockReleaser (AsyncRegionLock<TRegion> regionLock, AsyncLockType type)
		{
			_RegionLock = regionLock;
			_Type = type;
		}


		/// <summary>
		/// <para>
		/// Constructs an instance that will release the specified region lock on disposal.
		/// </para>
		/// </summary>
		/// <param name="regionLock">The lock that will be released. May not be <c>null</c>.</param>
		/// <param name="type">Type of lock.</param>
		/// <param name="region">specific region of lock</param>
		internal AsyncRegionLockReleaser (AsyncRegionLock<TRegion> regionLock, AsyncLockType type, TRegion region)
		{
			_RegionLock = regionLock;
			_Type = type;
			_Region = region;
			_HasRegion = true;
		}


		/// <summary>
		/// <para>
		/// Releases the lock this instance represents.
		/// </para>
		/// </summary>
		public void Dispose ()
		{
			// Region-scoped acquisitions must be released with the same region, or the lock would
			// free the wrong entry.
			if(_HasRegion)
			{
				_RegionLock.Release(_Type, _Region);
			}
			else
			{
				_RegionLock.Release(_Type);
			}
		}
	}
}
