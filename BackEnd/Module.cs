using Platform.DependencyInjection;

namespace BackEnd;

/// <summary>
/// The program's registrations: its own classes, and (AddModules) every referenced part's Module.
/// </summary>
[GenerateRegistrations(true)]
static partial class Module
{
}
