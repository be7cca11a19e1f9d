using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// Provides a named asynchronous reader writer lock.
    /// </summary>
    public class AsyncNamedLock
    {
        /// <summary>
        /// A null key maps to this shared object, because a dictionary cannot hold a null key.
        /// </summary>
        private static readonly object DefaultKey = new object();
        private readonly Int32 _MaximumReadTasks;
        private readonly Int32 _MaximumPendingTasks;
        private readonly Dictionary<Object, AsyncReaderWriterLock> _Subjects;

        /// <summary>
        /// Create an AsyncNamedLock.
        /// </summary>
        public AsyncNamedLock(int maximumReadTasks = 0, int maximumPendingTasks = 0)
        {
            // Only the read limit is checked; the pending limit is stored as given.
            if (maximumReadTasks < 0)
                throw new ArgumentOutOfRangeException("count");

            _MaximumReadTasks = maximumReadTasks;
            _MaximumPendingTasks = maximumPendingTasks;
            _Subjects = new Dictionary<object, AsyncReaderWriterLock>();
        }

        /// <summary>
        /// Returns the configured number of readers that can co-exist in a shared lock.
        /// i.e. The number of tasks that can hold a read asynchronous lock simultaneously.
        /// </summary>
        public Int32 MaximumReadTasks
        {
            get
            {
                return _MaximumReadTasks;
            }
        }

        /// <summary>
        /// One lock per key is created on first use and kept in the dictionary; entries are never
        /// removed.
        /// </summary>
        private AsyncReaderWriterLock GetOrCreateSubject(object index)
        {
            // Lookup and creation happen under one lock, so two callers for a new key get the same
            // lock object.
            lock (_Subjects)
            {
                if (!_Subjects.TryGetValue(index ?? DefaultKey, out AsyncReaderWriterLock result))
                    _Subjects[index ?? DefaultKey] = result =
                        new AsyncReaderWriterLock(_MaximumReadTasks, _MaximumPendingTasks);
                return result;
            }
        }

        /// <summary>
        /// These properties describe only the lock for the null key.
        /// </summary>
        public AsyncLockType State
        { get { return GetOrCreateSubject(null).State; } }
        public Int32 ActiveCount
        { get { return GetOrCreateSubject(null).ActiveCount; } }
        public Int32 PendingCount
        { get { return GetOrCreateSubject(null).PendingCount; } }

        #region LockReadAsync

        /// <summary>
        /// Asynchronously acquire a read lock.
        /// </summary>
        /// <returns></returns>
        public async Task<IDisposable> LockReadAsync(object subject = null)
        {
            return await EnterAsync(subject, AsyncLockType.Read);
        }

        /// <summary>
        /// Asynchronously acquire a read lock.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockReadAsync(object subject, CancellationToken cancellationToken)
        {
            return await EnterAsync(subject, AsyncLockType.Read, cancellationToken);
        }

        /// <summary>
        /// Asynchronously acquire a read lock.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockReadAsync(CancellationToken cancellationToken)
        {
            return await EnterAsync(null, AsyncLockType.Read, cancellationToken);
        }

        /// <summary>
        /// Asynchronously acquire a read lock.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockReadAsync(object subject, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await EnterAsync(subject, AsyncLockType.Read, timeout, cancellationToken);
        }

        #endregion

        #region LockWriteAsync

        /// <summary>
        /// Asynchronously acquire a write lock.
        /// </summary>
        /// <returns></returns>
        public async Task<IDisposable> LockWriteAsync(object subject = null)
        {
            return await EnterAsync(subject, AsyncLockType.Write);
        }

        /// <summary>
        /// Asynchronously acquire a write lock.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockWriteAsync(object subject, CancellationToken cancellationToken)
        {
            return await EnterAsync(subject, AsyncLockType.Write, cancellationToken);
        }

        /// <summary>
        /// Asynchronously acquire a write lock.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockWriteAsync(CancellationToken cancellationToken)
        {
            return await EnterAsync(null, AsyncLockType.Write, cancellationToken);
        }

        /// <summary>
        /// Asynchronously acquire a write lock.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockWriteAsync(object subject, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return await EnterAsync(subject, AsyncLockType.Write, timeout, cancellationToken);
        }

        #endregion

        /// <summary>
        /// The releaser keeps the key, so disposing it releases the lock for that same key.
        /// </summary>
        public async Task<IDisposable> EnterAsync(Object source, AsyncLockType type)
        {
            await GetOrCreateSubject(source).EnterAsync(type);
            return new AsyncNamedLockReleaser(this, source);
        }

        public async Task<IDisposable> EnterAsync(Object source, AsyncLockType type, CancellationToken cancellationToken)
        {
            await GetOrCreateSubject(source).EnterAsync(type, cancellationToken);
            return new AsyncNamedLockReleaser(this, source);
        }

        public async Task<IDisposable> EnterAsync(Object source, AsyncLockType type, TimeSpan timeout, CancellationToken cancellationToken)
        {
            await GetOrCreateSubject(source).EnterAsync(type, timeout, cancellationToken);
            return new AsyncNamedLockReleaser(this, source);
        }

        /// <summary>
        /// An unknown key gets a new lock created before it is released.
        /// </summary>
        internal void Exit(object source)
        {
            GetOrCreateSubject(source).Release();
        }
    }

    /// <summary>
    /// The release object for an acquisition.
    /// </summary>
    internal class AsyncNamedLockReleaser : IDisposable
    {
        internal AsyncNamedLock NamedLock { get { return _NamedLock; } }

        internal AsyncNamedLockReleaser(AsyncNamedLock namedLock, Object source)
        {
            _NamedLock = namedLock;
            _Source = source;
        }


        /// <summary>
        /// Each disposal calls Exit, so a releaser must be disposed only once per acquisition.
        /// </summary>
        public void Dispose()
        {
            _NamedLock.Exit(_Source);
        }

        private AsyncNamedLock _NamedLock;
        private Object _Source;
    }
}
