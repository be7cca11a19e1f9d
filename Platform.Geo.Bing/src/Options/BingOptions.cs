using Windows.Services.Maps;
using Platform.DependencyInjection;

namespace Platform.Geo.Bing.Options;

/// <summary>
/// Bound from the "Geo:Bing" section, the same path used in Module.ConfigureServices.
/// </summary>
[OptionsRegistration("Geo:Bing")]
public class BingOptions {
    // Token for the service you want to use, like a password. If you don't specify a token, you can only retrieve map tiles.
    // You can get a token like described here: https://docs.microsoft.com/en-us/windows/uwp/maps-and-location/authentication-key
    public string ServiceToken { get; set; } = @"YOUR_MAP_SERVICE_TOKEN";

    /// <summary>
    /// Applied to MapService at startup whatever provider is chosen, unlike ServiceToken.
    /// </summary>
    public MapServiceDataUsagePreference DataUsage { get; set; }
}
