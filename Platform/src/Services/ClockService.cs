/*
 * Supplies the current local time, with its offset, through IClockService.
 */
namespace Platform.Services
{
    public class ClockService : IClockService
    {
        public System.DateTimeOffset Now => System.DateTimeOffset.Now;
    }
}
