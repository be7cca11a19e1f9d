/*
 * Pushes the Bing options into the process-wide MapService settings when the initialize task runs.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;

using Windows.Services.Maps;

using Platform.Geo.Options;
using Platform.Hosting;

namespace Platform.Geo.Bing;

public class BingInitializer : InitializeTask
{
	private readonly IOptionsMonitor<GeoOptions> GeoOptions;
	private readonly IOptionsMonitor<BingOptions> BingOptions;

	public BingInitializer(IOptionsMonitor<GeoOptions> geo, IOptionsMonitor<BingOptions> bing)
	{
		this.GeoOptions = geo;
		this.BingOptions = bing;
	}

	protected override Task RunAsync(CancellationToken cancellationToken)
	{
		// The service token is applied only when the configured provider matches "bing" via
		// IsLike. The data usage preference below is applied for every provider.
		if (GeoOptions.CurrentValue.Provider.IsLike("bing"))
		{
			MapService.ServiceToken = BingOptions.CurrentValue.ServiceToken;
		}
		MapService.DataUsagePreference = BingOptions.CurrentValue.DataUsage;
		return Task.CompletedTask;
	}

}
