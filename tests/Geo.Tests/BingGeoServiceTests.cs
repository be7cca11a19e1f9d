/*
 * Starts the geo services the way a program would, from in-memory configuration that names a
 * provider and a service token. It then checks a location search, a lookup without credentials and
 * a route through the platform map service. Each test first clears the process-wide map service
 * token, so only the provider that test chooses decides whether its initializers set one again.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Geo;
using Platform.Geo.Enums;
using Platform.Geo.Shapes;
using Platform.Hosting;
using Windows.Services.Maps;

namespace Geo.Tests;

// The map service's token is process-wide, so these run one after another in one class.
public class BingGeoServiceTests
{
    private static async Task<IGeoService> StartAsync(string provider)
    {
        // Clears a token left by an earlier test; without this, a test that picks another provider
        // would still find a token set.
        MapService.ServiceToken = null;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Geo:Provider"] = provider,
                ["Geo:Bing:ServiceToken"] = "token"
            })
            .Build();
        var services = new ServiceCollection().AddLogging();
        Platform.Geo.Module.ConfigureServices(services, configuration);
        Platform.Geo.Bing.Module.ConfigureServices(services, configuration);
        var serviceProvider = services.BuildServiceProvider();
        // Makes this provider the process-wide one, then runs the registered initializers; the
        // tests expect the token to be applied there only for the map service provider.
        Platform.ServiceHost.SetProvider(serviceProvider);
        await serviceProvider.RunInitializersAsync();
        return serviceProvider.GetRequiredService<IGeoService>();
    }

    [Fact]
    public async Task Search_ReturnsWhatTheMapServiceFinds_NearTheSchipholHint()
    {
        var geo = await StartAsync("Bing");

        // The query is coordinate text, and the test expects one address at exactly those
        // coordinates, named by the query, whose description starts with a distance in meters.
        var response = await geo.SearchLocationAsync("52.3676, 4.9041");

        Assert.Equal(MapLocationFinderStatus.Success, response.Status);
        Assert.Null(response.Error);
        var location = Assert.Single(response.Addresses);
        Assert.Equal((52.3676, 4.9041), (location.Position!.Latitude, location.Position.Longitude));
        Assert.Equal("52.3676, 4.9041", location.DisplayName);
        // Schiphol to central Amsterdam is about 11.6 km.
        var meters = double.Parse(location.Description!.Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.InRange(meters, 11_000, 12_500);
    }

    [Fact]
    public async Task WithAnotherProvider_TheTokenIsNotSet_AndTheServiceSaysWhy()
    {
        // With provider "other" the test expects invalid credentials, a readable error message and
        // no addresses.
        var geo = await StartAsync("other");

        var response = await geo.GetLocationAsync(GeoShape.Schiphol);

        Assert.Equal(MapLocationFinderStatus.InvalidCredentials, response.Status);
        Assert.Equal("The query provided credentials that are not valid", response.Error);
        Assert.Empty(response.Addresses);
    }

    [Fact]
    public async Task Route_HasOneLegPerPairOfWaypoints_AndTheirTotals()
    {
        // Lower-case "bing" is expected to select the map service as "Bing" does, so the provider
        // name is matched without regard to case.
        var geo = await StartAsync("bing");
        GeoPoint[] waypoints = [GeoShape.Schiphol, new GeoPoint(52.3676, 4.9041, 0), new GeoPoint(52.0907, 5.1214, 0)];

        var response = await geo.GetRouteAsync(GeoOptimization.Distance, waypoints);

        var route = response.Route!;
        Assert.Equal(MapRouteFinderStatus.Success, response.Status);
        // Three waypoints give two legs, one for each consecutive pair, and the route length must
        // equal the sum of the legs to six decimal places.
        Assert.Equal(2, route.Legs.Length);
        Assert.Equal(route.Legs.Sum(l => l.LengthInMeters), route.LengthInMeters, 6);
        Assert.Equal(waypoints.Select(p => (p.Latitude, p.Longitude)), route.Path.Select(p => (p.Latitude, p.Longitude)));
        // The expected corners come from the waypoints' extremes: northwest has the largest
        // latitude and the smallest longitude, and southeast has the smallest latitude and the
        // largest longitude.
        Assert.Equal((52.3676, 4.7635), (route.BoundingBox!.NorthwestCorner.Latitude, route.BoundingBox.NorthwestCorner.Longitude));
        Assert.Equal((52.0907, 5.1214), (route.BoundingBox.SoutheastCorner.Latitude, route.BoundingBox.SoutheastCorner.Longitude));
        // The final leg is expected to end with an end maneuver.
        Assert.Equal(MapRouteManeuverKind.End, route.Legs[1].Maneuvers.Last().Kind);
    }
}
