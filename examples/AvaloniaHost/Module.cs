using Platform.DependencyInjection;

namespace AvaloniaHost.Example;

/// <summary>
/// The example's registrations: its own classes, and (AddModules) every referenced part's Module.
/// </summary>
[GenerateRegistrations(true)]
static partial class Module
{
}
