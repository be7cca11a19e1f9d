/*
 * Implements IGeoService on the Windows map services, registered as a singleton. Each method
 * converts GeoPoint values to Windows Geopoints and awaits a MapLocationFinder or MapRouteFinder
 * query. It then copies the query status, an error message derived from that status, and the
 * converted locations or route into a response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Windows.Services.Maps;
using Windows.Storage;

using Platform.DependencyInjection;
using Platform.Geo.Enums;
using Platform.Geo.Interfaces;
using Platform.Shapes;

namespace Platform.Geo.Bing;

[Singleton(typeof(IGeoService))]
public class BingGeoService : IGeoService
{
	public async Task<GeoResponseAddress> SearchLocationAsync(string search, int maxCount = 20, GeoPoint? hint = default, string? locale = default, CancellationToken cancellationToken = default)
	{
		// Without a caller hint, GeoShape.Schiphol is the reference point for the search.
		hint ??= GeoShape.Schiphol;
		var result = await MapLocationFinder.FindLocationsAsync(search, hint.ToGeopoint(), (uint)maxCount);
		return new GeoResponseAddress()
		{
			Status = result.Status,
			Error = result.Status.GetErrorMessage(),
			Addresses = result.Locations.Select(l => l.ToGeoLocation()).ToArray(),
		};
	}
	public async Task<GeoResponseAddress> GetLocationAsync(GeoPoint point, int maxCount = 20, string? locale = default, CancellationToken cancellationToken = default)
	{
		// Reverse geocoding asks for high accuracy and returns whatever locations the finder
		// matches.
		var result = await MapLocationFinder.FindLocationsAtAsync(point.ToGeopoint(), MapLocationDesiredAccuracy.High);
		return new GeoResponseAddress()
		{
			Status = result.Status,
			Error = result.Status.GetErrorMessage(),
			Addresses = result.Locations.Select(l => l.ToGeoLocation()).ToArray(),
		};
	}
	public async Task<GeoResponseRoute> GetRouteAsync(GeoOptimization optimization, GeoPoint[] waypoints, CancellationToken cancellationToken = default)
	{
		// The cast assumes GeoOptimization values match MapRouteOptimization numerically.
		var result = await MapRouteFinder.GetDrivingRouteFromWaypointsAsync(waypoints.Select(p => p.ToGeopoint()), (MapRouteOptimization)optimization);
		return new GeoResponseRoute()
		{
			Status = result.Status,
			Error = result.Status.GetErrorMessage(),
			Route = result.Route?.ToGeoRoute(),
		};
	}

}
