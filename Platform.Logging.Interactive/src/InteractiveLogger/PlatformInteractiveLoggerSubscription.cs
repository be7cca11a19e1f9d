/*
 * Event hub that connects interactive logger output to listeners. Each handler added through
 * Raised goes into a static list shared by all instances and into this instance's own list.
 * RaiseEvent invokes only the static list, so raising through any instance reaches every handler.
 * The instance list lets Dispose remove just this instance's handlers from the shared list.
 */
namespace Platform.Logging.InteractiveLogger
{
    public delegate void PlatformInteractiveLoggerEventHandler(
        object sender,
        PlatformInteractiveLoggerEventArgs args);

    public class PlatformInteractiveLoggerSubscription
    {
        /// <summary>
        /// Static, so one list is shared by every instance; RaiseEvent invokes only this list.
        /// </summary>
        static PlatformInteractiveLoggerEventHandler _GlobalEvents;
        /// <summary>
        /// Records only the handlers added through this instance, so Dispose knows what to remove
        /// from the shared list.
        /// </summary>
        PlatformInteractiveLoggerEventHandler _InstanceEvents;

        private bool disposedValue;

        public event PlatformInteractiveLoggerEventHandler Raised
        {
            add
            {
                PlatformInteractiveLoggerSubscription._GlobalEvents += value;
                this._InstanceEvents += value;
            }
            remove
            {
                PlatformInteractiveLoggerSubscription._GlobalEvents -= value;
                this._InstanceEvents -= value;
            }
        }

        public void RaiseEvent(
            object sender,
            PlatformInteractiveLoggerEventArgs args)
        {
            PlatformInteractiveLoggerSubscription._GlobalEvents?.Invoke(sender, args);
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        /// <summary>
        /// The flag makes the cleanup run once; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Removing each of this instance's handlers detaches them from the
                    // shared list.
                    if (_InstanceEvents != null)
                    {
                        foreach (var handler in _InstanceEvents.GetInvocationList())
                        {
                            // Delegate removal drops one matching entry at a time, so a handler
                            // added twice needs two removals; each entry in the invocation list
                            // supplies one.
                            _GlobalEvents -= (PlatformInteractiveLoggerEventHandler)handler;
                        }
                    }
                }

                disposedValue = true;
            }
        }
    }
}
