/*
 * Adds the dispose pattern to ObservableBase's change notification: Dispose runs Dispose(true) and
 * suppresses finalization, and the finalizer runs Dispose(false).
 */
namespace Platform.ComponentModel
{
    using System;

    public class DisposableAndObservableBase : ObservableBase, IDisposable
    {
        private bool _IsDisposed = false;

        ~DisposableAndObservableBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The flag is set after Dispose(true), so an override sees IsDisposed false on the
            // first call and true on repeated calls.
            _IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed => _IsDisposed;

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
