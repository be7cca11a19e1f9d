/*
 * Holds the generator names listed in ExcludeGenerators; empty by default.
 */
using Platform.DependencyInjection;

namespace Platform.Codegen.Options;

[OptionsRegistration(":App")]
class CodegenOptions
{
    public string[] ExcludeGenerators { get; set; } = Array.Empty<string>();
}
