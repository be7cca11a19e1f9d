/*
 * A dispose pattern base whose Dispose can only be reached through an IDisposable reference or a
 * using statement.
 */
namespace Platform.ComponentModel
{
    using System;

    public class IDisposableBase : IDisposable
    {
        private bool _IsDisposed = false;

        ~IDisposableBase()
        {
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            // The flag is set before Dispose(true), so IsDisposed already reads true inside an
            // override during the first call.
            _IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed => _IsDisposed;

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
