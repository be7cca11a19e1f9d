using Microsoft.Extensions.Logging;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

/// <summary>
/// Sets up a Reader Writer Lock - Handles unlimited locks à la carte.
/// </summary>
public class AsyncReaderWriterLock{

  /// <summary>
  /// One queued request; the source completes when the lock is handed over, or faults or cancels if
  /// the waiter gives up first.
  /// </summary>
  private class CompletionFlag{

    public AsyncLockType LockType{ get; set; }
    /// <summary>
    /// Continuations run asynchronously so a waiter never resumes inline inside Release on the
    /// releasing thread.
    /// </summary>
    public TaskCompletionSource Source{ get; set; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

  }

  private readonly int _MaximumReadTasks;
  private readonly int _MaximumPendingTasks;
  private readonly Queue<CompletionFlag> _Queue;
  private readonly ILogger? _Logger;
  private readonly string _Identification;

  /// <summary>
  /// Counts active readers; only meaningful while the state is Read.
  /// </summary>
  private volatile int _ReadCount;
  private volatile AsyncLockType _LockType;

  public AsyncReaderWriterLock( int maximumReadTasks = 0, int maximumPendingTasks = 0, ILoggerFactory? loggerFactory = null, string? identification = null ){

    if( maximumReadTasks < 0 )
      throw new ArgumentOutOfRangeException( "count" );

    _MaximumReadTasks = maximumReadTasks;
    _MaximumPendingTasks = maximumPendingTasks;

    _Queue = new Queue<CompletionFlag>();
    _Logger = loggerFactory?.CreateLogger<AsyncReaderWriterLock>();
    _Identification = identification ?? Guid.NewGuid().ToString();

  }

  public int MaximumReadTasks => _MaximumReadTasks;

  public int MaximumPendingTasks => _MaximumPendingTasks;

  public AsyncLockType State => _LockType;

  /// <summary>
  /// A writer is reported as one holder; readers as their count.
  /// </summary>
  public int ActiveCount{
    get{
      lock( _Queue )
        return _LockType == AsyncLockType.Write ? 1 : _ReadCount;
    }
  }

  public int PendingCount{
    get{
      lock( _Queue )
        return _Queue.Count;
    }
  }

  public async Task<IDisposable> LockReadAsync(){

    await EnterAsync( AsyncLockType.Read );
    return new AsyncReaderWriterLockReleaser( this );

  }

  public async Task<IDisposable> LockReadAsync( CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, cancellationToken );
    return new AsyncReaderWriterLockReleaser( this );

  }

  public async Task<IDisposable> LockReadAsync( TimeSpan timeout, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, timeout, cancellationToken );
    return new AsyncReaderWriterLockReleaser( this );

  }

  public async Task<IDisposable> LockWriteAsync(){

    await EnterAsync( AsyncLockType.Write );
    return new AsyncReaderWriterLockReleaser( this );

  }

  public async Task<IDisposable> LockWriteAsync( CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Write, cancellationToken );
    return new AsyncReaderWriterLockReleaser( this );

  }

  public async Task<IDisposable> LockWriteAsync( TimeSpan timeout, CancellationToken cancellationToken ){
    
    await EnterAsync( AsyncLockType.Write, timeout, cancellationToken );
    return new AsyncReaderWriterLockReleaser( this );

  }


  internal async Task EnterAsync( AsyncLockType type ){
    if( type != AsyncLockType.Read && type != AsyncLockType.Write )
      throw new ArgumentOutOfRangeException( "type", "Lock Type must be Read or Write" );

    // Null means the lock was granted inside StartWait and nothing needs awaiting.
    var tcs = StartWait( type );
    if( tcs == null ) return;
    await tcs.Task;
    _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait Continue {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
  }

  internal async Task EnterAsync( AsyncLockType type, CancellationToken cancellationToken ) {
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type );
    if( tcs == null ) return;

    // Cancellation only completes the source; the queued entry stays until Release dequeues it,
    // finds TrySetResult failing and undoes its count.
    using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
      await tcs.Task;
    }

    _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait Continue {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
  }

  internal async Task EnterAsync( AsyncLockType type, TimeSpan timeout, CancellationToken cancellationToken ){
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type );
    if( tcs == null ) 
      return;

    // Timeout and cancellation race on the same source; the first Try call wins and the others
    // become no-ops.
    using( var timeoutTimer = new TimeoutTimer( () => tcs.TrySetException( new TimeoutException() ), timeout ) )
    using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
      await tcs.Task;
    }
    _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait Continue {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );

  }

  /// <summary>
  /// Generates a task that is like a semaphore.
  /// It checks to see if there are still permits to allocate.
  /// It accepts a lock request and check now if it is a permit.
  /// If true, it allocate a permit and return null immediately.
  /// If false, it stores a TaskCompletionSource and waits for a permit to be available.
  /// </summary>
  /// <param name="type">The requested lock type.</param>
  /// <returns>The source to wait on, or null when the lock was granted at once.</returns>
  protected TaskCompletionSource? StartWait( AsyncLockType type ){

    lock( _Queue ){
      _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );

      // If nothing is running, allow the request to run at once
      if( _LockType == AsyncLockType.None ){
        if( type == AsyncLockType.Read )
          _ReadCount++;
        _LockType = type;
        _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait OK {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
        return null;
      }

      // If the current mode is Read and new mode is Read and nothing is pending, add it
      // Watch the maximum
      if( _LockType == AsyncLockType.Read && type == AsyncLockType.Read && _Queue.Count == 0 && (_ReadCount < _MaximumReadTasks || _MaximumReadTasks == 0) ){
        _ReadCount++;
        _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait OK {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
        return null;
      }

      // Else - Queue
      var tcs = new CompletionFlag(){ LockType = type };
      _Queue.Enqueue( tcs );
      _Logger?.Debug( $"ReaderWriterLock {_Identification} StartWait Queued {type} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
      return tcs.Source;
    }
  }

  /// <summary>
  /// Yields the pending entries that may start now.
  /// </summary>
  private IEnumerable<CompletionFlag> SchedulePendingTasks(){
    // Watch for running out of tasks
    if( _ReadCount == 0 && _Queue.Count == 0 ){
      _LockType = AsyncLockType.None;
      yield break;
    }
    while( _Queue.Count > 0 ){
      var tcs = _Queue.Peek();

      // If it is a write ...
      if( tcs.LockType == AsyncLockType.Write ){
        // ... wait if reads are running ...
        if( _ReadCount != 0 )
          yield break;

        // ... start the wait
        _LockType = AsyncLockType.Write;
        tcs = _Queue.Dequeue();
        yield return tcs;

        // Don't let any reads start    
        yield break;
      }

      // It is a Read, Start it
      _LockType = AsyncLockType.Read;
      tcs = _Queue.Dequeue();
      yield return tcs;
      
      // Watch for maximum reads
      if( ++_ReadCount == _MaximumReadTasks && _MaximumReadTasks != 0 ){
        yield break;
      }
    }
  }

  /// <summary>
  /// Releases a permit, run when a task is disposed or when it fails during any phase.
  /// </summary>
  internal void Release(){

    List<CompletionFlag> tcss;
    lock( _Queue ){
      // Release without a matching grant is a caller error.
      if( _LockType == AsyncLockType.None ){
        _Logger?.Critical( $"ReaderWriterLock {_Identification} Release Type Mismatch (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
        throw new Exception( "Lock Unlock Mismatch" );
      }

      if( _LockType == AsyncLockType.Read ){
        if( --_ReadCount < 0 ){
          _Logger?.Critical( $"ReaderWriterLock {_Identification} Release ReadCount Mismatch (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );
          throw new Exception( "Lock Unlock Mismatch" );
        }  
      }
      tcss = SchedulePendingTasks().ToList();
    }

    // Completing sources happens outside the lock; entries whose waiters already cancelled or
    // timed out cannot be completed, so their read counts are subtracted and scheduling is tried
    // again.
    while( true ){

      _Logger?.Debug( $"ReaderWriterLock {_Identification} Release tasks={tcss.Count} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );

      // Entries whose waiters gave up are taken back and scheduling is retried
      var failures = tcss.Where( tcs => !tcs.Source.TrySetResult() ).ToList();
      if( failures.Count == 0 ) 
        return;
      lock( _Queue ){
        _ReadCount -= failures.Count( e => e.LockType == AsyncLockType.Read );
        tcss = SchedulePendingTasks().ToList();
      }
      _Logger?.Debug( $"ReaderWriterLock {_Identification} Release failures={failures.Count} (Current={_LockType}, Read={_ReadCount} Queue={_Queue.Count})" );

    }
  }

}
