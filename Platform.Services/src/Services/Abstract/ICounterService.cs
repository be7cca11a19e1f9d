/*
 * Declares a service exposing a single read-only long value.
 */
namespace Platform.Services.Abstract;

public interface ICounterService
{
    long Value { get; }
}
