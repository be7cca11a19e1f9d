/*
 * Keeps event handlers in a static list shared by all instances, and for each instance a list of
 * the handlers added through it. Adding or removing through Raised updates both lists. RaiseEvent
 * invokes the static list, so one raise reaches handlers from every instance.
 */
namespace Platform.Logging.InteractiveLogger
{
  public class PlatformInteractiveLoggerSubscription
  {
    private static PlatformInteractiveLoggerEventHandler _GlobalEvents;
    private PlatformInteractiveLoggerEventHandler _InstanceEvents;

    private bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          if (_InstanceEvents != null)
          {
            foreach (var handler in _InstanceEvents.GetInvocationList())
            {
              // Dispose removes only this instance's handlers from the shared list; handlers added
              // through other instances keep receiving events.
              _GlobalEvents -= (PlatformInteractiveLoggerEventHandler)handler;
            }
          }
        }

        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(disposing: true);
    }

    public event PlatformInteractiveLoggerEventHandler Raised
    {
      add
      {
        _GlobalEvents += value;
        _InstanceEvents += value;
      }
      remove
      {
        _GlobalEvents -= value;
        _InstanceEvents -= value;
      }
    }

    public void RaiseEvent(object sender, PlatformInteractiveLoggerEventArgs args)
    {
      _GlobalEvents?.Invoke(sender, args);
    }
  }
}
