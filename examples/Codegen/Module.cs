using Platform.DependencyInjection;

namespace Codegen.Example;

/// <summary>
/// The example's registrations: its generator, and (AddModules) Platform.Codegen's host application and options.
/// </summary>
[GenerateRegistrations(true)]
static partial class Module
{
}
