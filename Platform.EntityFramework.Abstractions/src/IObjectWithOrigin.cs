/*
 * Declares a contract for objects exposing a readable, writable string Origin.
 */
namespace Platform.EntityFramework
{
    public interface IObjectWithOrigin
    {
        string Origin { get; set; }
    }
}
