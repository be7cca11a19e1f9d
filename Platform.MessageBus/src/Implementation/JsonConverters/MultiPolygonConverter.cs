/*
 * Carries a MultiPolygon in JSON as a WKT string. Reading parses the text with a WKTReader held by
 * the converter, and writing emits the geometry's WKT.
 */
using GeoAPI.Geometries;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Platform.MessageBus.Implementation.JsonConverters
{
    public class MultiPolygonConverter : JsonConverter<MultiPolygon>
    {
        public override MultiPolygon? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new FormatException();

            string? str = reader.GetString();

            if (string.IsNullOrEmpty(str))
                return null;

            IGeometry? geometry = Reader.Read(str);
            // Text that parses to some other geometry, such as a single polygon, is returned as
            // null instead of throwing.
            return geometry as MultiPolygon;
        }

        public override void Write(Utf8JsonWriter writer, MultiPolygon? value, JsonSerializerOptions options)
        {
            // A null value is written as an empty string, which Read turns back into null.
            writer.WriteStringValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
