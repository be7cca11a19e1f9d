// Stand-in for the Windows service control manager wrapper Platform.WindowsService (no package serves it):
// the account a service is registered to run as.
namespace Platform.WindowsService
{
    public sealed class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials();
    }
}
