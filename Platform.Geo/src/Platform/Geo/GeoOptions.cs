/*
 * Options type registered under the name Geo, holding only a Provider string.
 */
using Platform.DependencyInjection;

namespace Platform.Geo.Options
{
    [OptionsRegistration("Geo")]
    public class GeoOptions
    {
        public string Provider { get; set; }
    }
}
