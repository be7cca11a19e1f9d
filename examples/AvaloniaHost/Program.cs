/*
 * Starts App on Avalonia's classic desktop lifetime, returning its exit code.
 */
using Avalonia;

namespace AvaloniaHost.Example;

public static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
}
