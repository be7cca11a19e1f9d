using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Codegen;


[GenerateRegistrations(false)]
public static partial class Module
{
    /// <summary>
    /// Every CodeGenerator reads 029's ITypeMapper for its JSON options when it is made.
    /// </summary>
    static partial void OnConfigureServices(IServiceCollection services, IConfiguration? configuration)
        => Platform.DependencyInjection.ServiceCollectionExtensions.AddTypeMapper(services);
}
