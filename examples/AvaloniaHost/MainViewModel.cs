using Microsoft.Extensions.Configuration;
using Platform.DependencyInjection;

namespace AvaloniaHost.Example;

/// <summary>
/// The main window's data context, made by the host's services; its message comes from the
/// settings (Example:Message).
/// </summary>
[Singleton]
[GenerateObservable]
public partial class MainViewModel
{
    [GenerateObservableProperty] private string _Message;

    public MainViewModel(IConfiguration configuration)
    {
        _Message = configuration["Example:Message"] ?? "";
    }
}
