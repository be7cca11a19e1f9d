using Platform.DependencyInjection;

namespace BlazorHost.Example;

/// <summary>
/// The example's registrations: its own classes, and (AddModules) every referenced part's Module.
/// </summary>
[GenerateRegistrations(true)]
static partial class Module
{
}
