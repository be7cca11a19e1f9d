/*
 * Issues timestamps from the clock that never go backwards within one instance, serializing
 * callers on a private lock.
 */
namespace Platform.Services
{
    using System;

    public class TimestampService : ITimestampService
    {
        private DateTimeOffset LastTimestamp;
        private readonly IClockService ClockService;
        private readonly TimeSpan Increment;
        private readonly object LockObject;

        public TimestampService(IClockService clockService)
        {
            ClockService = clockService;
            Increment = TimeSpan.FromMilliseconds(0.0001);
            LockObject = new object();
        }

        public DateTimeOffset GetNextTimestamp()
        {
            // The clock is read outside the lock. The comparison inside the lock still keeps the
            // results ordered when threads read the clock out of order.
            var now = ClockService.Now;
            lock (LockObject)
            {
                // When the clock gives the same or an earlier time, the stamp moves to just after
                // the last one: two reads of time T give T and then T plus Increment.
                if (now <= LastTimestamp)
                {
                    now = LastTimestamp + Increment;
                }
                LastTimestamp = now;
                return now;
            }
        }
    }
}
