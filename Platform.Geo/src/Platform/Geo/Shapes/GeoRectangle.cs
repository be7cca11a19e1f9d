namespace Platform.Geo.Shapes
{
    /// <summary>
    /// A bounding box given by its northwest and southeast corners.
    /// </summary>
    public class GeoRectangle
    {
        public GeoRectangle(GeoPoint northwestCorner, GeoPoint southeastCorner)
        {
            NorthwestCorner = northwestCorner;
            SoutheastCorner = southeastCorner;
        }

        public GeoPoint NorthwestCorner { get; set; }

        public GeoPoint SoutheastCorner { get; set; }
    }
}
