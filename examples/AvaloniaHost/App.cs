using Avalonia;
using Avalonia.Themes.Fluent;
using Platform.Hosting;

namespace AvaloniaHost.Example;

/// <summary>
/// The Avalonia application: when the framework is up it starts the platform host, which then
/// makes the main window.
/// </summary>
public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        var builder = PlatformAvaloniaApplication.CreateBuilder(this);
        builder.AddModules();
        await builder.StartPlatformAsync<MainWindow>(this);
    }
}
