/*
 * Declares a covariant wrapper exposing a service instance through Value.
 */
namespace Platform.Services.Abstract;

public interface ILazyService<out TService>
{
    TService Value { get; }
}
