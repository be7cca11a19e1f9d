/*
 * Declares a contract for objects that carry a string tag, which can be read and set.
 */
namespace Platform.MessageBus.Rest
{
    public interface IObjectWithTag
    {
        string Tag { get; set; }
    }
}
