/*
 * Lists the lifecycle states that a module host publishes through its state observable.
 */
namespace Platform.Modules.Abstract
{
    public enum ModuleHostState
    {
        Initialized,
        Starting,
        Started,
        Stopping,
        Stopped
    }
}
