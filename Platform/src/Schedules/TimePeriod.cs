using System;

namespace Platform.Schedules
{
    /// <summary>
    /// A time period.
    /// </summary>
    public class TimePeriod : ITimePeriod
    {
        /// <summary>
        /// Gets or sets the start date.
        /// </summary>
        public DateTimeOffset StartDate { get; set; }

        /// <summary>
        /// Gets or sets the end date.
        /// </summary>
        public DateTimeOffset UntilDate { get; set; }
    }
}
