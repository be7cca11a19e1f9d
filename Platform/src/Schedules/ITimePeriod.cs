/*
 * A time span given by a settable start and until date.
 */
using System;

namespace Platform.Schedules
{
    public interface ITimePeriod
    {
        DateTimeOffset StartDate { get; set; }

        DateTimeOffset UntilDate { get; set; }
    }
}
