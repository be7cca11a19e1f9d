using Platform.DependencyInjection;

namespace Platform.Geo.Bing;

/// <summary>
/// The generated ConfigureServices registers the scoped BingInitializer as an initialize task,
/// binds BingOptions to "Geo:Bing" and registers BingGeoService as the IGeoService singleton.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module {
}
