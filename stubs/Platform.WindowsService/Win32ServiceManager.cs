// Stand-in for the Windows service control manager wrapper Platform.WindowsService (no package serves it).
// This machine has no Windows service control manager: every call reports that and changes nothing.
using System;
using System.Threading.Tasks;

namespace Platform.WindowsService
{
    public class Win32ServiceManager
    {
        public void CreateOrUpdateService(string serviceName, string displayName, string description, string binaryPath, Win32ServiceCredentials credentials, bool autoStart = false, bool startNow = false, ErrorSeverity errorSeverity = ErrorSeverity.Normal)
            => throw NotPresent();

        public void DeleteService(string serviceName) => throw NotPresent();

        public void StartService(string serviceName) => throw NotPresent();

        public void StopService(string serviceName) => throw NotPresent();

        public Task RunServiceAsync(IWin32Service service, string[] args) => Task.FromException(NotPresent());

        private static PlatformNotSupportedException NotPresent()
            => new PlatformNotSupportedException("No Windows service control manager is present on this machine.");
    }
}
