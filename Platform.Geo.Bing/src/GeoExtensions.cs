/*
 * Converts between the Windows map service types and the platform's own Geo models in both
 * directions, and turns finder status codes into readable messages. The route converters nest:
 * ToGeoRoute maps each leg through ToGeoLeg, which maps its bounding box through ToGeoRectangle,
 * each path position through ToGeoPoint and each maneuver through ToGeoManeuver. Collections are
 * copied into arrays with ToArray, so the results hold no lazy queries over the service objects.
 * The methods keep no state and can be called in any order.
 */
using System.Drawing;
using Windows.Devices.Geolocation;
using Windows.Services.Maps;
using Platform.Geo.Models;
using Platform.Geo.Shapes;

namespace Platform.Geo.Bing;

public static class GeoExtensions {
    /// <summary>
    /// Copies the four channels one to one; ToColor reverses it, so a round trip gives back the
    /// same ARGB values.
    /// </summary>
    public static GeoColor ToGeoColor(this Color map) {
        return new GeoColor {
            Red = map.R,
            Green = map.G,
            Blue = map.B,
            Alpha = map.A
        };
    }

    /// <summary>
    /// Passes altitude through to the GeoPoint constructor, unlike ToBasicGeoposition, so a point
    /// taken out and back loses only its altitude.
    /// </summary>
    public static GeoPoint ToGeoPoint(this BasicGeoposition position) {
        return new GeoPoint(
            position.Latitude,
            position.Longitude,
            position.Altitude
        );
    }

    public static GeoManeuver ToGeoManeuver(this MapRouteManeuver map) {
        // The starting point is built with only latitude and longitude set, so its altitude stays
        // at GeoPoint's default rather than coming from the maneuver, unlike the path points in
        // ToGeoLeg.
        return new GeoManeuver {
            Kind = map.Kind,
            LengthInMeters = map.LengthInMeters,
            StartHeading = map.StartHeading,
            EndHeading = map.EndHeading,
            ExitNumber = map.ExitNumber,
            InstructionText = map.InstructionText,
            ManeuverNotices = map.ManeuverNotices,
            StreetName = map.StreetName,
            StartingPoint = new GeoPoint {
                Latitude = map.StartingPoint.Position.Latitude,
                Longitude = map.StartingPoint.Position.Longitude
            }
        };
    }

    /// <summary>
    /// Called by ToGeoRoute for each leg; path points keep altitude through ToGeoPoint, while
    /// maneuver start points do not.
    /// </summary>
    public static GeoLeg ToGeoLeg(this MapRouteLeg map) {
        return new GeoLeg {
            EstimatedDuration = map.EstimatedDuration,
            LengthInMeters = map.LengthInMeters,
            BoundingBox = map.BoundingBox.ToGeoRectangle(),
            Path = map.Path.Positions.Select(p => p.ToGeoPoint()).ToArray(),
            Maneuvers = map.Maneuvers.Select(m => m.ToGeoManeuver()).ToArray()
        };
    }

    /// <summary>
    /// The route's own Path and each leg's Path are converted separately, so they end up as
    /// distinct arrays of new GeoPoint objects.
    /// </summary>
    public static GeoRoute ToGeoRoute(this MapRoute map) {
        return new GeoRoute {
            EstimatedDuration = map.EstimatedDuration,
            LengthInMeters = map.LengthInMeters,
            BoundingBox = map.BoundingBox.ToGeoRectangle(),
            Path = map.Path.Positions.Select(p => p.ToGeoPoint()).ToArray(),
            Legs = map.Legs.Select(p => p.ToGeoLeg()).ToArray()
        };
    }

    /// <summary>
    /// Only the northwest and southeast corners are carried; the other two corners follow from
    /// them.
    /// </summary>
    public static GeoRectangle ToGeoRectangle(this GeoboundingBox map) {
        return new GeoRectangle(
            map.NorthwestCorner.ToGeoPoint(),
            map.SoutheastCorner.ToGeoPoint()
        );
    }

    /// <summary>
    /// Dereferences map.Point and map.Address directly, so a location lacking either throws
    /// NullReferenceException while being converted.
    /// </summary>
    public static GeoLocation ToGeoLocation(this MapLocation map) {
        return new GeoLocation {
            DisplayName = map.DisplayName,
            Description = map.Description,
            Position = map.Point.Position.ToGeoPoint(),
            BuildingFloor = map.Address.BuildingFloor,
            BuildingName = map.Address.BuildingName,
            BuildingRoom = map.Address.BuildingRoom,
            BuildingWing = map.Address.BuildingWing,
            Continent = map.Address.Continent,
            Country = map.Address.Country,
            CountryCode = map.Address.CountryCode,
            District = map.Address.District,
            FormattedAddress = map.Address.FormattedAddress,
            Neighborhood = map.Address.Neighborhood,
            PostCode = map.Address.PostCode,
            Region = map.Address.Region,
            RegionCode = map.Address.RegionCode,
            Street = map.Address.Street,
            StreetNumber = map.Address.StreetNumber,
            Town = map.Address.Town
        };
    }

    /// <summary>
    /// Color.FromArgb takes alpha first, so the argument order differs from the GeoColor property
    /// order; it throws ArgumentException for any channel outside 0 to 255.
    /// </summary>
    public static Color ToColor(this GeoColor geo) {
        return Color.FromArgb(geo.Alpha, geo.Red, geo.Green, geo.Blue);
    }

    /// <summary>
    /// Both corners go through ToBasicGeoposition, so the resulting box carries no altitude.
    /// </summary>
    public static GeoboundingBox ToGeoboundingBox(this GeoRectangle geo) {
        return new GeoboundingBox(
            geo.NorthwestCorner.ToBasicGeoposition(),
            geo.SoutheastCorner.ToBasicGeoposition()
        );
    }

    /// <summary>
    /// Only latitude and longitude are set and Altitude keeps the struct default, e.g. a GeoPoint
    /// of 10, 20, 30 becomes 10, 20, 0.
    /// </summary>
    public static BasicGeoposition ToBasicGeoposition(this GeoPoint geo) {
        return new BasicGeoposition {
            Latitude = geo.Latitude,
            Longitude = geo.Longitude
        };
    }

    /// <summary>
    /// Wraps the position in a Geopoint, the form the MapLocationFinder and MapRouteFinder calls
    /// take as input.
    /// </summary>
    public static Geopoint ToGeopoint(this GeoPoint geo) {
        return new Geopoint(geo.ToBasicGeoposition());
    }

    /// <summary>
    /// Returns null only for Success, so callers can treat a null message as success; any status
    /// not listed falls to the generic unknown-error text.
    /// </summary>
    public static string? GetErrorMessage(this MapLocationFinderStatus status) {
        switch (status) {
            case MapLocationFinderStatus.Success: {
                return null;
            }
            case MapLocationFinderStatus.BadLocation: {
                return "The specified point cannot be converted to a location. For example, the point is in an ocean or a desert.";
            }
            case MapLocationFinderStatus.IndexFailure: {
                return "The query could not find a result";
            }
            case MapLocationFinderStatus.InvalidCredentials: {
                return "The query provided credentials that are not valid";
            }
            case MapLocationFinderStatus.NetworkFailure: {
                return "The query encountered a network failure";
            }
            case MapLocationFinderStatus.NotSupported: {
                return "The query is not supported";
            }
            default: {
                return "The query returned an unknown error";
            }
        }
    }

    /// <summary>
    /// Same contract as the location overload: null only on Success, generic text for any unlisted
    /// status.
    /// </summary>
    public static string? GetErrorMessage(this MapRouteFinderStatus status) {
        switch (status) {
            case MapRouteFinderStatus.Success: {
                return null;
            }
            case MapRouteFinderStatus.EndPointNotFound: {
                return "The specified ending point is not valid in a route. For example, the point is in an ocean or a desert";
            }
            case MapRouteFinderStatus.NoPedestrianRouteFound: {
                return "The query did not find a pedestrian route";
            }
            case MapRouteFinderStatus.NoRouteFound: {
                return "The query did not find a route";
            }
            case MapRouteFinderStatus.NoRouteFoundWithGivenOptions: {
                return "The query did not find a route with the specified options";
            }
            case MapRouteFinderStatus.StartPointNotFound: {
                return "The specified starting point is not valid in a route. For example, the point is in an ocean or a desert";
            }
            case MapRouteFinderStatus.InvalidCredentials: {
                return "The query provided credentials that are not valid";
            }
            case MapRouteFinderStatus.NetworkFailure: {
                return "The query encountered a network failure";
            }
            case MapRouteFinderStatus.NotSupported: {
                return "The query is not supported";
            }
            default: {
                return "The query returned an unknown error";
            }
        }
    }
}
