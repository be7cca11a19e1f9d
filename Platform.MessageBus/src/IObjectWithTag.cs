/*
 * Lets an object expose a tag string that can be read and written.
 */
namespace Platform.MessageBus
{
    public interface IObjectWithTag
    {
        string Tag { get; set; }
    }
}
