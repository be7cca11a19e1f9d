/*
 * Lets an object expose an origin string that can be read and written.
 */
namespace Platform.MessageBus
{
    public interface IObjectWithOrigin
    {
        string Origin { get; set; }
    }
}
