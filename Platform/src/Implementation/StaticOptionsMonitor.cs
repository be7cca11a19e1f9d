/*
 * Presents a fixed options value as an IOptionsMonitor: CurrentValue and Get return the same value
 * for every name.
 */
namespace Platform.Implementation
{
    using Microsoft.Extensions.Options;
    using System;

    public class StaticOptionsMonitor<T> : IOptionsMonitor<T>, IDisposable
    {
        public StaticOptionsMonitor(T value)
        {
            CurrentValue = value;
        }

        public T CurrentValue { get; private set; }

        public void Dispose()
        {
        }

        public T Get(string name)
        {
            return CurrentValue;
        }

        public IDisposable OnChange(Action<T, string> listener)
        {
            // The listener is never called; the returned handle is this object, whose Dispose does
            // nothing.
            return this;
        }
    }
}
