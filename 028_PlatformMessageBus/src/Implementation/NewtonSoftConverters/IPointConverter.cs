using GeoAPI.Geometries;
using Newtonsoft.Json;
using NetTopologySuite.IO;
using System;

namespace Platform.MessageBus.Implementation.NewtonSoftConverters
{
    /// <summary>
    /// Newtonsoft.Json converter storing a point as WKT text.
    /// </summary>
    public class IPointConverter : JsonConverter<IPoint>
    {
        public override IPoint ReadJson(JsonReader reader, Type objectType, IPoint existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                string str = (string)reader.Value;

                // An empty string is written for a null point and read back as null.
                if (string.IsNullOrEmpty(str))
                    return null;

                IGeometry geometry = Reader.Read(str);
                // Any other geometry type, and text that fails to parse, give null instead of an
                // error; cancellation is still rethrown.
                return geometry as IPoint;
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

        public override void WriteJson(JsonWriter writer, IPoint value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
