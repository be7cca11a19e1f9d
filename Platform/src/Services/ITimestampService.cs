/*
 * Hands out timestamps; TimestampService makes each one no earlier than the previous one.
 */
namespace Platform.Services
{
    using System;

    public interface ITimestampService
    {
        DateTimeOffset GetNextTimestamp();
    }
}
