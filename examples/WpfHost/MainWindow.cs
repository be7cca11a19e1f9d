using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Configuration;
using Platform.DependencyInjection;

namespace WpfHost.Example;

/// <summary>
/// The main window, made by the host's services; it shows the message from the settings
/// (Example:Message).
/// </summary>
[Singleton]
public class MainWindow : Window
{
    public MainWindow(IConfiguration configuration)
    {
        Title = "WPF host example";
        Width = 420;
        Height = 160;
        Content = new TextBlock { Margin = new Thickness(16), Text = configuration["Example:Message"] };
    }
}
