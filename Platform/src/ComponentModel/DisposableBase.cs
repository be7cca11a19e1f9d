/*
 * Makes the base's explicit IDisposable.Dispose callable as a public Dispose method through a
 * cast.
 */
namespace Platform.ComponentModel
{
    using System;

    public class DisposableBase : IDisposableBase
    {
        public void Dispose()
        {
            ((IDisposable)this).Dispose();
        }
    }
}
