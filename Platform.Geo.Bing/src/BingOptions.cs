/*
 * Bing map settings bound from the "Geo:Bing" section and applied to MapService by
 * BingInitializer.
 */
using Windows.Services.Maps;
using Platform.DependencyInjection;

namespace Platform.Geo.Bing;

[OptionsRegistration("Geo:Bing")]

public class BingOptions
{
	public string ServiceToken { get; set; } = "YOUR_MAP_SERVICE_TOKEN";
	public MapServiceDataUsagePreference DataUsage { get; set; }
}
