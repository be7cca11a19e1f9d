/*
 * Lets an object expose a remote origin string that can be read and written.
 */
namespace Platform.MessageBus
{
    public interface IObjectWithRemoteOrigin
    {
        string RemoteOrigin { get; set; }
    }
}
