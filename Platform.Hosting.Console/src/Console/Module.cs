namespace Platform.Hosting.Console;
using global::Platform.DependencyInjection;
/// <summary>
/// Methods for adding type registrations to the <see cref="Microsoft.Extensions.DependencyInjection.IServiceCollection"/>.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
