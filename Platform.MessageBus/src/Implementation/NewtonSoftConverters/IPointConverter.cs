/*
 * A Newtonsoft.Json converter that carries a Point as a WKT string. Reading never fails on bad
 * input: a null or empty string, an unparsable text or a geometry of another type all give null.
 * Only OperationCanceledException is rethrown. Writing emits the point's WKT, or an empty string
 * for null.
 */
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using NetTopologySuite.IO;
using System;

namespace Platform.MessageBus.Implementation.NewtonSoftConverters
{
    public class IPointConverter : JsonConverter<Point>
    {
        public override Point ReadJson(JsonReader reader, Type objectType, Point existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                // A token whose value is not a string fails this cast. The general catch below
                // handles it, so the result is null.
                string text = (string)reader.Value;

                if (string.IsNullOrEmpty(text))
                    return null;

                Geometry geometry = Reader.Read(text);
                return geometry as Point;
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

        public override void WriteJson(JsonWriter writer, Point value, JsonSerializer serializer)
        {
            // A null point is written as "", which ReadJson maps back to null.
            writer.WriteValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
