using System;

namespace Platform.Tasks;

/// <summary>
/// AsyncReaderWriterLockReleaser
/// An object allocated to free a permit to the ReaderWriterLock.
/// </summary>
internal class AsyncReaderWriterLockReleaser : IDisposable{

  // Members

  private bool _IsDisposed;
  /// <summary>
  /// Disposing twice releases only once; the flag is set after Release, so a throwing Release
  /// leaves it unset.
  /// </summary>
  private AsyncReaderWriterLock? _ReaderWriterLock;

  internal AsyncReaderWriterLockReleaser( AsyncReaderWriterLock readWriteLock ){
    _ReaderWriterLock = readWriteLock;
  }

  // Properties

  internal AsyncReaderWriterLock? ReaderWriterLock => _ReaderWriterLock;

  /// <summary>
  /// Dispose is run when a Using statement ends.
  /// It clears the lock.
  /// </summary>
  public void Dispose(){
    if( _IsDisposed )
      return;
    _ReaderWriterLock!.Release();
    _IsDisposed = true;
  }

}
