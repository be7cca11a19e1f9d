/*
 * A source of sequential numbers; CounterService advances it on every read of Value.
 */
namespace Platform.Services
{
    public interface ICounterService
    {
        long Value { get; }
    }
}
