/*
 * Exposes Close, which reaches the base's explicit IDisposable.Dispose through a cast.
 */
namespace Platform.ComponentModel
{
    using System;

    public class ClosableBase : IDisposableBase
    {
        public void Close()
        {
            ((IDisposable)this).Dispose();
        }
    }
}
