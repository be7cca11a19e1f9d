/*
 * Lets an object expose a local origin string that can be read and written.
 */
namespace Platform.MessageBus
{
    public interface IObjectWithLocalOrigin
    {
        string LocalOrigin { get; set; }
    }
}
