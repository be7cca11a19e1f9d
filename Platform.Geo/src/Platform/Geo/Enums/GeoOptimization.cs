namespace Platform.Geo.Enums
{
    /// <summary>
    /// What a route is made shortest in; the values are the map service's route optimizations.
    /// </summary>
    public enum GeoOptimization
    {
        Time = 0,
        Distance = 1,
        TimeWithTraffic = 2,
        Scenic = 3
    }
}
