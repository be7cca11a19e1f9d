/*
 * Declares a generic contract exposing one read-only Value of TService.
 */
using System.Diagnostics.CodeAnalysis;

namespace Platform.Services
{
    public interface IOptionalService<TService>
    {
        TService Value { get; }
    }
}
