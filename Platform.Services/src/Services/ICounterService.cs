/*
 * Declares a contract that exposes a single read-only long value.
 */
namespace Platform.Services
{
    public interface ICounterService
    {
        long Value { get; }
    }
}
