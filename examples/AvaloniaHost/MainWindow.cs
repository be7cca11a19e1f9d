using Avalonia.Controls;
using Avalonia.Data;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;

namespace AvaloniaHost.Example;

/// <summary>
/// The main window: its data context (MainViewModel) comes from the host's services, and its
/// Heading is an Avalonia styled property; it logs when it is shown.
/// </summary>
[GenerateAvaloniaDataContext<MainViewModel>]
[GenerateAvaloniaProperties]
[GenerateAvaloniaStyledProperty<string>("Heading", "Platform on Avalonia")]
[GenerateService<ILogger>]
public partial class MainWindow : Window
{
    private void InitializeComponent()
    {
        Title = "Avalonia host example";
        Width = 420;
        Height = 160;
        Content = new StackPanel
        {
            Margin = new(16),
            Children =
            {
                new TextBlock { FontSize = 20, [!TextBlock.TextProperty] = this[!HeadingProperty] },
                new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(MainViewModel.Message)) },
            }
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Logger.LogInformation("Main window shown: {Heading} - {Message}", Heading, ViewModel.Message);
    }
}
