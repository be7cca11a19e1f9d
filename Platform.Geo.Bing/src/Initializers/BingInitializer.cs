/*
 * Applies the Bing options to the process-wide MapService settings when the host runs its
 * initialize tasks.
 */
using Windows.Services.Maps;
using Microsoft.Extensions.Options;
using Platform.Hosting;
using Platform.Geo.Bing.Options;
using Platform.Geo.Options;

namespace Platform.Geo.Bing.Initializers;

class BingInitializer : InitializeTask {
    private readonly IOptionsMonitor<GeoOptions>  GeoOptions;
    private readonly IOptionsMonitor<BingOptions> BingOptions;

    public BingInitializer(
        IOptionsMonitor<GeoOptions>  geo,
        IOptionsMonitor<BingOptions> bing
    ) {
        GeoOptions   = geo;
        BingOptions  = bing;
    }

    protected override Task RunAsync(CancellationToken cancellationToken) {
        // The token is set only when the configured provider matches "bing", but the data usage
        // preference is set for any provider; both read CurrentValue once, at run time.
        if (GeoOptions.CurrentValue.Provider.IsLike("bing")) {
            MapService.ServiceToken = BingOptions.CurrentValue.ServiceToken;
        }
        MapService.DataUsagePreference = BingOptions.CurrentValue.DataUsage;
        return Task.CompletedTask;
    }
}
