/*
 * Coordinates async readers and writers over one whole-lock state plus any number of keyed
 * regions, with every piece of state guarded by locking the queue object. Each request goes
 * through StartWait, which grants it at once when nothing is queued and CanStart allows it, or
 * else appends a CompletionFlag whose task the caller awaits, optionally with cancellation and a
 * timeout. Release updates the whole-lock or region counters, then SchedulePendingTasks starts
 * waiters from the head of the queue in FIFO order until one cannot start. Each lock method hands
 * back an AsyncRegionLockReleaser built with the same type, and region where given, that it
 * entered with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

/// <summary>
/// Sets up a Reader Writer Lock with region support.
/// </summary>
public class AsyncRegionLock<TRegion>{

  /// <summary>
  /// Holder state for the whole lock or for one region. A write holder keeps ReadCount at 0, since
  /// writes are granted only when no holder exists, which is what lets a single Release clear it.
  /// </summary>
  private class RegionLock{

    public AsyncLockType Type;
    public int ReadCount;

  }

  /// <summary>
  /// A queued request. HasRegion marks region entries separately because Region may legitimately
  /// hold default(TRegion), such as 0 for an int key.
  /// </summary>
  private class CompletionFlag{

    public AsyncLockType LockType{ get; set; }
    public TRegion? Region{ get; set; }
    public bool HasRegion{ get; set; }

    /// <summary>
    /// RunContinuationsAsynchronously keeps an awaiting caller from resuming inline while the
    /// scheduler still holds the queue lock.
    /// </summary>
    public TaskCompletionSource Source{ get; set; } = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );

  }



  private readonly Queue<CompletionFlag> _Queue = new Queue<CompletionFlag>();
  /// <summary>
  /// Holds only regions that currently have holders: an entry is created on its first grant and
  /// removed when its last holder releases.
  /// </summary>
  private readonly Dictionary<TRegion,RegionLock> _Regions = new Dictionary<TRegion,RegionLock>();
  private readonly RegionLock _Lock = new RegionLock();

  /// <summary>
  /// A maximumReadTasks of 0 means unlimited readers, and a maximumPendingTasks of 0 means an
  /// unlimited queue.
  /// </summary>
  public AsyncRegionLock( int maximumReadTasks = 0, int maximumPendingTasks = 0 ){

    if( maximumReadTasks < 0 )
      throw new ArgumentOutOfRangeException( "count" );

    MaximumReadTasks = maximumReadTasks;
    MaximumPendingTasks = maximumPendingTasks;

  }

  public int MaximumReadTasks{ get; private set; }

  public int MaximumPendingTasks{ get; private set; }

  /// <summary>
  /// Reports only the whole-lock state; regions held on their own do not show here.
  /// </summary>
  public AsyncLockType State => _Lock.Type;

  /// <summary>
  /// How many are holding the lock
  /// </summary>
  public int ActiveCount{
    get{
      // Each reader and each writer counts as one, so two readers on region A, one on region B and
      // one whole-lock reader give 2 + 1 + 1 = 4.
      lock( _Queue )
        return _Regions.Sum( r => r.Value.Type == AsyncLockType.Write ? 1 : r.Value.ReadCount ) 
          + (_Lock.Type == AsyncLockType.Write ? 1 : _Lock.ReadCount);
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
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read );

  }

  public async Task<IDisposable> LockReadAsync( CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read );

  }

  public async Task<IDisposable> LockReadAsync( TimeSpan timeout, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, timeout, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read );

  }

  public async Task<IDisposable> LockReadAsync( TRegion region ){

    await EnterAsync( AsyncLockType.Read, region );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read, region );

  }

  public async Task<IDisposable> LockReadAsync( TRegion region, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, region, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read, region );

  }

  public async Task<IDisposable> LockReadAsync( TRegion region, TimeSpan timeout, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Read, region, timeout, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Read, region );

  }

  public async Task<IDisposable> LockWriteAsync(){

    await EnterAsync( AsyncLockType.Write );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write );

  }

  public async Task<IDisposable> LockWriteAsync( CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Write, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write );

  }

  public async Task<IDisposable> LockWriteAsync( TimeSpan timeout, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Write, timeout, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write );

  }

  public async Task<IDisposable> LockWriteAsync( TRegion region ){

    await EnterAsync( AsyncLockType.Write, region );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write, region );

  }

  public async Task<IDisposable> LockWriteAsync( TRegion region, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Write, region, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write, region );

  }

  public async Task<IDisposable> LockWriteAsync( TRegion region, TimeSpan timeout, CancellationToken cancellationToken ){

    await EnterAsync( AsyncLockType.Write, region, timeout, cancellationToken );
    return new AsyncRegionLockReleaser<TRegion>( this, AsyncLockType.Write, region );

  }


  /// <summary>
  /// Rejects any value other than Read or Write, including out-of-range enum values that
  /// StartWait's None check would let through.
  /// </summary>
  internal async Task EnterAsync( AsyncLockType type ){
    if( type != AsyncLockType.Read && type != AsyncLockType.Write )
      throw new ArgumentOutOfRangeException( "type", "Lock Type must be Read or Write" );

    var tcs = StartWait( type );
    // A null source means StartWait already granted the lock, so there is nothing to await.
    if( tcs != null )
      await tcs.Task;

  }

  internal async Task EnterAsync( AsyncLockType type, TRegion region ){
    if( type != AsyncLockType.Read && type != AsyncLockType.Write )
      throw new ArgumentOutOfRangeException( "type", "Lock Type must be Read or Write" );

    var tcs = StartWait( type, region );
    if( tcs != null )
      await tcs.Task;

  }

  internal async Task EnterAsync( AsyncLockType type, TRegion region, CancellationToken cancellationToken ){
    // Checking first means an already-cancelled token never takes a permit or joins the queue.
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type, region );
    if( tcs == null )
      return;
    // Cancelling completes the waiter's source as cancelled; whichever of grant or cancellation
    // sets it first wins, and a cancelled entry stays queued until a release reaches it and drops
    // it.
    using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
      await tcs.Task;
    }

  }

  internal async Task EnterAsync( AsyncLockType type, TRegion region, TimeSpan timeout, CancellationToken cancellationToken ){
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type, region );
    if( tcs == null )
      return;

    // The timer is handed a callback that faults the source with TimeoutException, racing the
    // grant and cancellation the same way.
    using( new TimeoutTimer( () => tcs.TrySetException( new TimeoutException() ), timeout ) ){
      using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
        await tcs.Task;
        return;
      }
    }
  }

  internal async Task EnterAsync( AsyncLockType type, CancellationToken cancellationToken ){
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type );
    if( tcs == null )
      return;
    using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
      await tcs.Task;
    }

  }

  internal async Task EnterAsync( AsyncLockType type, TimeSpan timeout, CancellationToken cancellationToken ){
    cancellationToken.ThrowIfCancellationRequested();
    var tcs = StartWait( type );
    if( tcs == null )
      return;

    using( new TimeoutTimer( () => tcs.TrySetException( new TimeoutException() ), timeout ) ){
      using( var registration = cancellationToken.Register( () => tcs.TrySetCanceled() ) ){
        await tcs.Task;
        return;
      }
    }
  }

  /// <summary>
  /// Return true if an entry can be started and changes nothing.
  /// </summary>
  private bool CanStart( AsyncLockType type ){

    // If we can start a write, we do write
    if( type == AsyncLockType.Write ){
      // If nothing is running...
      if( _Regions.Count == 0 && _Lock.Type == AsyncLockType.None ){
        // A whole-lock write needs no region entries at all and no whole-lock holder.
        return true;
      }
      // Else ...
      return false;
    }

    // Can't start a read.
    if( _Lock.Type == AsyncLockType.Write ) return false;

    // Can't start a read.
    if( _Regions.Any(r=>r.Value.Type == AsyncLockType.Write) ) return false;

    // Watch for unlimited reads
    if( MaximumReadTasks == 0 ) return true;

    // If nothing is running...
    if( _Lock.Type == AsyncLockType.None ){
      // With no whole-lock holder each region is checked alone: with a maximum of 3, a region
      // already holding 3 readers blocks the read, since 3 < 3 is false.
      return !_Regions.Any( r => r.Value.Type == AsyncLockType.Read && !( r.Value.ReadCount < MaximumReadTasks ) );
    }

    // Watch the maximum
    if( _Lock.ReadCount >= MaximumReadTasks ) return false;
    // Whole-lock readers count against every region's limit: maximum 3, one whole-lock reader and
    // a region with 2 readers give 1 + 2 = 3, so the read must wait.
    return !_Regions.Any( r => r.Value.Type == AsyncLockType.Read 
      && r.Value.ReadCount + _Lock.ReadCount >= MaximumReadTasks );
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
    if( type == AsyncLockType.None )
      throw new ArgumentException( "Lock type must be read or write" );

    // The queue object's monitor guards the queue, _Lock and _Regions together.
    lock( _Queue ){
      // If nothing is running, allow the request to run at once
      if( _Queue.Count == 0 && CanStart( type ) ){
        // Granting only when the queue is empty keeps newcomers from overtaking queued waiters,
        // including cancelled entries not yet dropped.
        _Lock.Type = type;
        if( type == AsyncLockType.Read )
          _Lock.ReadCount++;
        return null;
      }

      // Else - Queue
      if( MaximumPendingTasks != 0 && _Queue.Count >= MaximumPendingTasks )
        throw new AsyncLockCountExceededException();

      // Reaching here means the queue had room: with a limit of 2 and two entries queued, a third
      // request throws AsyncLockCountExceededException instead.
      var tcs = new CompletionFlag(){ LockType = type };

      _Queue.Enqueue( tcs );
      return tcs.Source;
    }
  }

  /// <summary>
  /// A region write needs no whole-lock holder and no entry for that key, so writes on different
  /// keys can run together, while a region read is blocked by a whole-lock write or a write on the
  /// same key.
  /// </summary>
  private bool CanStart( AsyncLockType type, TRegion region, out RegionLock? actual ){

    if( !_Regions.TryGetValue( region, out actual ) ) actual = null;

    // If we can start a write, we do write
    if( type == AsyncLockType.Write ){
      // If nothing is running...
      if( _Lock.Type == AsyncLockType.None && actual == null ){
        return true;
      }
      // Else ...
      return false;
    }

    // Can't start a read.
    if( _Lock.Type == AsyncLockType.Write || actual?.Type == AsyncLockType.Write ) return false;

    // Watch for unlimited reads
    if( MaximumReadTasks == 0 ) return true;
    if( _Lock.Type == AsyncLockType.Read && _Lock.ReadCount >= MaximumReadTasks ) return false;
    if( actual == null ) return true;
    // Whole-lock readers add to this region's readers: maximum 2, one whole-lock reader and one
    // region reader give 1 + 1 < 2, which is false, so the read waits.
    if( _Lock.Type == AsyncLockType.Read ) return actual.ReadCount + _Lock.ReadCount < MaximumReadTasks;
    return actual.ReadCount < MaximumReadTasks;
  }

  protected TaskCompletionSource? StartWait( AsyncLockType type, TRegion region ){
    if( type == AsyncLockType.None )
      throw new ArgumentException( "Lock type must be read or write" );

    lock( _Queue ){
      // If nothing is running, allow the request to run at once
      if( _Queue.Count == 0 && CanStart( type, region, out var rl ) ){
        // A missing entry is created only at grant time, which keeps _Regions free of idle keys.
        if( rl == null )
          _Regions[region] = rl = new RegionLock();
        rl.Type = type;
        if( type == AsyncLockType.Read )
          rl.ReadCount++;
        return null;
      }

      // Else - Queue
      if( MaximumPendingTasks != 0 && _Queue.Count >= MaximumPendingTasks )
        throw new AsyncLockCountExceededException();

      var tcs = new CompletionFlag(){ LockType = type, Region = region, HasRegion = true };

      _Queue.Enqueue( tcs );
      return tcs.Source;
    }
  }

  /// <summary>
  /// Dequeues the head without re-checking it, so callers must pass the entry they just peeked. If
  /// TrySetResult fails because the waiter was cancelled or timed out, the entry is dropped without
  /// taking a permit and true is returned so the scan moves on.
  /// </summary>
  private bool SchedulePendingTask( TaskCompletionSource source, AsyncLockType type ){
    if( !CanStart( type ) )
      return false;
    _Queue.Dequeue();
    if( source.TrySetResult() ){
      _Lock.Type = type;
      if( type == AsyncLockType.Read )
        _Lock.ReadCount++;
    }
    return true;
  }

  private bool SchedulePendingTask( TaskCompletionSource source, AsyncLockType type, TRegion region ){
    if( !CanStart( type, region, out var rl ) )
      return false;
    _Queue.Dequeue();
    if( source.TrySetResult() ){
      if( rl == null )
        _Regions[region] = rl = new RegionLock();
      rl.Type = type;
      if( type == AsyncLockType.Read )
        rl.ReadCount++;
    }
    return true;
  }

  private void SchedulePendingTasks(){

    // Strictly FIFO: the scan stops at the first entry that cannot start, so a blocked write at
    // the head holds back every later read, while consecutive reads can all start in one pass.
    while( _Queue.Count > 0 ){
      var tcs = _Queue.Peek();
      if( !tcs.HasRegion ){
        if( !SchedulePendingTask( tcs.Source, tcs.LockType ) )
          return;
      } else {
        if( !SchedulePendingTask( tcs.Source, tcs.LockType, tcs.Region! ) )
          break;
      }
    }
  }

  /// <summary>
  /// Releases a permit, run when a task is disposed or when it fails during any phase.
  /// </summary>
  internal void Release( AsyncLockType type ){

    // The type must match the whole-lock state, and releasing when nothing is held throws.
    lock( _Queue ){
      if( type != _Lock.Type )
        throw new Exception( "Lock Unlock Mismatch on List Type" );
      if( _Lock.Type == AsyncLockType.None )
        throw new Exception( "Lock Unlock Mismatch no List Lock" );
      if( _Lock.Type == AsyncLockType.Read )
        if( --_Lock.ReadCount < 0 )
          throw new Exception( "Lock Unlock Mismatch on List ReadCount" );
      // For a write ReadCount is already 0, so one release returns the whole lock to None; for
      // reads it returns only when the last reader leaves.
      if( _Lock.ReadCount == 0 )
        _Lock.Type = AsyncLockType.None;
      
      // Scheduling runs inside the lock so counters and the queue change together; woken waiters
      // resume asynchronously, outside it.
      SchedulePendingTasks();
    }
  }

  internal void Release( AsyncLockType type, TRegion region ){

    lock( _Queue ){

      if( !_Regions.TryGetValue( region, out var rl ) ) 
        throw new Exception( "Lock Unlock Mismatch no Region Lock" );

      // Any more?
      if( rl.Type != type )
        throw new Exception( "Lock Unlock Mismatch on Region Type" );
      if( rl.Type == AsyncLockType.Read )
        if( --rl.ReadCount < 0 )
          throw new Exception( "Lock Unlock Mismatch on Region ReadCount" );
      // Removing the entry once no readers remain frees the key, which a region write on that key
      // requires.
      if( rl.ReadCount == 0 )
        _Regions.Remove( region );

      SchedulePendingTasks();
    }
  }

}
