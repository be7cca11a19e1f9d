/*
 * Declares a generic contract exposing one read-only Value of TService.
 */
namespace Platform.Services
{
    public interface ILazyService<TService>
    {
        TService Value { get; }
    }
}
