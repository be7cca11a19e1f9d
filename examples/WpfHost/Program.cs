using System.Windows;
using Platform.Hosting;

namespace WpfHost.Example;

public static class Program
{
    /// <summary>
    /// The host starts on the application's Startup and shows the main window from its services; it
    /// stops when the application exits.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        var app = new Application();
        var builder = PlatformWpfApplication.CreateBuilder(typeof(Program).Assembly);
        builder.AddModules();
        _ = builder.RunPlatformAsync<MainWindow>(app);
        app.Run();
        return Environment.ExitCode;
    }
}
