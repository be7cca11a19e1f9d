/*
 * Implements IGeoService on the Windows map finders: each method converts its inputs with
 * GeoExtensions, awaits one MapLocationFinder or MapRouteFinder call, and wraps the status, its
 * error message and the converted locations or route in a response. The status is passed on
 * whether or not the call succeeded, and Error is null only on success.
 */
using Windows.Devices.Geolocation;
using Windows.Services.Maps;
using Platform.Geo.Enums;
using Platform.DependencyInjection;
using Platform.Geo.Models;
using Platform.Geo.Shapes;

namespace Platform.Geo.Bing.Services;

[Singleton(typeof(IGeoService))]
public class BingGeoService : IGeoService {
    public async Task<GeoResponseAddress> SearchLocationAsync(string search, int maxCount = 20, GeoPoint? hint = null, string? locale = null, CancellationToken cancellationToken = default) {
        // Default hint to Schiphol, TargetPoint floats properties towards the hint, thus can't be null, for optimal results
        hint ??= GeoShape.Schiphol;
        // maxCount is cast to uint without a range check, so a negative value such as -1 becomes
        // 4294967295.
        var result = await MapLocationFinder.FindLocationsAsync(search, hint.ToGeopoint(), (uint) maxCount);
        var response = new GeoResponseAddress {
            Status = result.Status,
            Error = result.Status.GetErrorMessage(),
            Addresses = result.Locations.Select(l => l.ToGeoLocation()).ToArray()
        };
        return response;
    }

    public async Task<GeoResponseAddress> GetLocationAsync(GeoPoint point, int maxCount = 20, string? locale = null, CancellationToken cancellationToken = default) {
        // cancellationToken isn't used anywhere here, nothing can be cancelled, this just completes the interface
        var result = await MapLocationFinder.FindLocationsAtAsync(point.ToGeopoint());
        var response = new GeoResponseAddress {
            Status = result.Status,
            Error = result.Status.GetErrorMessage(),
            Addresses = result.Locations.Select(l => l.ToGeoLocation()).ToArray()
        };
        return response;
    }

    public async Task<GeoResponseRoute> GetRouteAsync(GeoOptimization optimization, GeoPoint[] waypoints, CancellationToken cancellationToken = default) {
        // The enum cast keeps the underlying number, so it holds only while GeoOptimization and
        // MapRouteOptimization number their members alike.
        var result = await MapRouteFinder.GetDrivingRouteFromWaypointsAsync(waypoints.Select(p => p.ToGeopoint()), (MapRouteOptimization) optimization);
        // Route is null when the finder returns no route, so callers should check Status or Error
        // before using it.
        var response = new GeoResponseRoute {
            Status = result.Status,
            Error = result.Status.GetErrorMessage(),
            Route = result.Route?.ToGeoRoute()
        };
        return response;
    }
}
