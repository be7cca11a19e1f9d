using System.Threading;

namespace Platform;

/// <summary>
/// Provides extension methods for <see cref="ReaderWriterLockSlim"/>
/// </summary>
public static class ReaderWriterLockSlimExtensions
{
    /// <summary>
    /// Performs a read lock against the <see cref="ReaderWriterLockSlim"/>
    /// </summary>
    /// <param name="obj">The <see cref="ReaderWriterLockSlim"/> to lock</param>
    /// <returns>A disposable object with the lock, when Dispose is called the read lock is released</returns>
    public static IDisposable Read(this ReaderWriterLockSlim obj) { return new ReadLockToken(obj); }

    /// <summary>
    /// Performs a write lock against the <see cref="ReaderWriterLockSlim"/>
    /// </summary>
    /// <param name="obj">The <see cref="ReaderWriterLockSlim"/> to lock</param>
    /// <returns>A disposable object with the lock, when Dispose is called the write lock is released</returns>
    public static IDisposable Write(this ReaderWriterLockSlim obj) { return new WriteLockToken(obj); }

    /// <summary>
    /// Performs an upgradeable read lock against the <see cref="ReaderWriterLockSlim"/>
    /// </summary>
    /// <param name="obj">The <see cref="ReaderWriterLockSlim"/> to lock</param>
    /// <returns>A disposable object with the lock, when Dispose is called the upgradeable read lock is released</returns>
    public static IDisposable UpgradableRead(this ReaderWriterLockSlim obj)
    {
        // Passing true takes the upgradeable read lock instead of the plain read lock.
        return new ReadLockToken(obj, true);
    }

    /// <summary>
    /// Remembers which kind of lock was taken so Dispose exits the same kind. The field is cleared
    /// after exit so a second Dispose does nothing.
    /// </summary>
    private sealed class ReadLockToken : IDisposable
    {
        private ReaderWriterLockSlim? _Lock;
        private readonly bool _Upgrade;

        public ReadLockToken(ReaderWriterLockSlim obj)
        {
            _Lock = obj;
            _Lock.EnterReadLock();
        }

        public ReadLockToken(ReaderWriterLockSlim obj, bool upgrade)
        {
            _Lock = obj;
            _Upgrade = upgrade;
            if (upgrade)
            {
                _Lock.EnterUpgradeableReadLock();
            }
            else
            {
                _Lock.EnterReadLock();
            }
        }

        public void Dispose()
        {
            if (_Lock != null)
            {
                if (_Upgrade)
                {
                    _Lock.ExitUpgradeableReadLock();
                }
                else
                {
                    _Lock.ExitReadLock();
                }

                _Lock = null;
            }
        }
    }

    /// <summary>
    /// The lock reference is cleared after the first Dispose, so later calls never exit the lock
    /// again.
    /// </summary>
    private sealed class WriteLockToken : IDisposable
    {
        private ReaderWriterLockSlim? _Lock;

        public WriteLockToken(ReaderWriterLockSlim obj)
        {
            _Lock = obj;
            _Lock.EnterWriteLock();
        }

        public void Dispose()
        {
            if (_Lock != null)
            {
                _Lock.ExitWriteLock();
                _Lock = null;
            }
        }
    }
}
