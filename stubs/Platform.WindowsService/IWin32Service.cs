// Stand-in for the Windows service control manager wrapper Platform.WindowsService (no package serves it):
// what a program hands to Win32ServiceManager.RunServiceAsync to run as a Windows service.
using System.Threading.Tasks;

namespace Platform.WindowsService
{
    public delegate void ServiceStoppedCallback();

    public interface IWin32Service
    {
        Task StartAsync(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

        Task StopAsync();
    }
}
