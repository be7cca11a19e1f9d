/*
 * Carries a Point in JSON as a WKT string. Reading parses the text with a WKTReader held by the
 * converter, and writing emits the point's WKT.
 */
using GeoAPI.Geometries;
using NetTopologySuite.IO;
using NetTopologySuite.Geometries;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Platform.MessageBus.Implementation.JsonConverters
{
    public class PointConverter : JsonConverter<Point>
    {
        public override Point? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new FormatException();

            string? str = reader.GetString();

            if (string.IsNullOrEmpty(str))
                return null;

            IGeometry? geometry = Reader.Read(str);
            // WKT for any other geometry type, such as a line, gives null rather than an error.
            return geometry as Point;
        }

        public override void Write(Utf8JsonWriter writer, Point? value, JsonSerializerOptions options)
        {
            // A null point becomes an empty string, and Read maps that back to null.
            writer.WriteStringValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
