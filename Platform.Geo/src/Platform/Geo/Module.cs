using Platform.DependencyInjection;

namespace Platform.Geo
{
    /// <summary>
    /// The generated ConfigureServices binds GeoOptions to the "Geo" section.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
