/*
 * Declares a contract for reading the current time as a DateTimeOffset.
 */
using System;

namespace Platform.Services
{
    public interface IClockService
    {
        DateTimeOffset Now { get; }
    }
}
