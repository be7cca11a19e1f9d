/*
 * Holds one color as four byte channels, each 0 to 255.
 */
namespace Platform.Geo.Models
{
    public class GeoColor
    {
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public byte Alpha { get; set; }
    }
}
