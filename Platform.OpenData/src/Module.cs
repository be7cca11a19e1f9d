using Platform.DependencyInjection;

namespace Platform.OpenData;

/// <summary>
/// The generated ConfigureServices registers HttpDataServiceFactory (IHttpDataServiceFactory) from its attribute.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
