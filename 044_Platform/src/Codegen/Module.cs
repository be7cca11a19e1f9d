using Platform.DependencyInjection;

namespace Platform.Codegen;


[GenerateRegistrations(false)]
public static partial class Module
{
}
