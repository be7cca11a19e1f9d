// Stand-in for the Windows service control manager wrapper Platform.WindowsService (no package serves it):
// how the service control manager treats a service that fails to start.
namespace Platform.WindowsService
{
    public enum ErrorSeverity
    {
        Normal = 1
    }
}
