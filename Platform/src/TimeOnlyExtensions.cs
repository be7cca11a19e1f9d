/*
 * Time-of-day checks for windows that may cross midnight, and the wait until the next occurrence
 * of a clock time, measured from another TimeOnly or from a DateTimeOffset in local time. Window
 * ends are inclusive in both IsWithin overloads.
 */
using System;
using System.Runtime.CompilerServices;

namespace Platform
{
   public static class TimeOnlyExtensions
   {
      public static bool IsWithin(this TimeOnly timeOfDay, TimeOnly periodStart, TimeSpan periodDuration)
      {
         var period = timeOfDay.ToTimeSpan();
         var periodFrom = periodStart.ToTimeSpan();
         // The end wraps at midnight, e.g. 22:00 plus 4h gives 02:00, so the second branch
         // applies.
         var periodTo = periodStart.Add(periodDuration).ToTimeSpan();

         // When the end is not before the start, the window lies within one day, so a window at
         // 22:00 with zero duration matches only 22:00.
         if (periodFrom <= periodTo)
            return period >= periodFrom && period <= periodTo;
            
         return period >= periodFrom || period <= periodTo;
      }
      public static bool IsWithin(this TimeOnly timeOfDay, TimeOnly periodStart, TimeOnly periodEnd)
      {
         var period = timeOfDay.ToTimeSpan();
         var periodFrom = periodStart.ToTimeSpan();
         var periodTo = periodEnd.ToTimeSpan();

         if (periodFrom <= periodTo)
            return period >= periodFrom && period <= periodTo;
            
         // Otherwise the window spans midnight, so a time matches if it is at or after the start,
         // or at or before the end: both 23:00 and 01:00 fall within 22:00–02:00.
         return period >= periodFrom || period <= periodTo;
      }

      public static TimeSpan GetDurationUntil(this TimeOnly timeOfDay, TimeOnly targetTimeOfDay)
      {
         // An equal target counts as a full day away, so 08:00 to 08:00 gives 24h, while 22:00 to
         // 02:00 gives -20h + 24h = 4h.
         return timeOfDay < targetTimeOfDay 
            ? targetTimeOfDay.ToTimeSpan() - timeOfDay.ToTimeSpan() 
            : targetTimeOfDay.ToTimeSpan() - timeOfDay.ToTimeSpan() + TimeSpan.FromDays(1) ;
      }

      /// <summary>
      /// Measures the gap on the local wall clock, then converts the target back with
      /// ToLocalDateTimeOffset, passing preferFirst along, and subtracts the original instant. The
      /// result is therefore a difference between two instants, not a wall-clock gap.
      /// </summary>
      public static TimeSpan GetDurationUntil(this DateTimeOffset date, TimeOnly targetTimeOfDay, bool preferFirst = false)
      {
         var timeOfDay = TimeOnly.FromTimeSpan(date.LocalDateTime.TimeOfDay);
         var target =  timeOfDay< targetTimeOfDay 
            ? targetTimeOfDay.ToTimeSpan() - timeOfDay.ToTimeSpan() 
            : targetTimeOfDay.ToTimeSpan() - timeOfDay.ToTimeSpan() + TimeSpan.FromDays(1) ;

         return (date.LocalDateTime + target).ToLocalDateTimeOffset(preferFirst) - date;
      }

   }
}
