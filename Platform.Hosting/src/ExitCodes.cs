/*
 * Process exit codes: zero for success, minus two for an unhandled exception.
 */
namespace Platform.Hosting
{
    public static class ExitCodes
    {
        public const int Ok = 0;
        public const int UnhandledException = -2;
    }
}
