/*
 * Abstracts the current time so that callers such as TimestampService can be given another clock.
 */
namespace Platform.Services
{
    using System;

    public interface IClockService
    {
        DateTimeOffset Now { get; }
    }
}
