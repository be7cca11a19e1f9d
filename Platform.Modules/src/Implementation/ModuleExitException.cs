/*
 * Cancellation exception; because it derives from OperationCanceledException, handlers that catch
 * that type also catch it.
 */
namespace Platform.Modules.Implementation
{
    public class ModuleExitException : System.OperationCanceledException
    {
        public ModuleExitException()
        { }

        public ModuleExitException(string message) : base(message)
        { }
    }
}
