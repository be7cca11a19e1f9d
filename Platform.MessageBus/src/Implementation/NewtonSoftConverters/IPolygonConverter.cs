/*
 * A Newtonsoft.Json converter that carries a Polygon as a WKT string. A null or empty string, text
 * that fails to parse, a non-string token and WKT of another geometry type all read as null. Only
 * OperationCanceledException propagates. Writing emits the polygon's WKT, or "" for null.
 */
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using NetTopologySuite.IO;
using System;

namespace Platform.MessageBus.Implementation.NewtonSoftConverters
{
    public class IPolygonConverter : JsonConverter<Polygon>
    {
        public override Polygon ReadJson(JsonReader reader, Type objectType, Polygon existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                string text = (string)reader.Value;

                if (string.IsNullOrEmpty(text))
                    return null;

                Geometry geometry = Reader.Read(text);
                // WKT for a MultiPolygon or other type gives null here, not an exception.
                return geometry as Polygon;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// An empty string stands for null, and ReadJson reads it back as null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, Polygon value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
