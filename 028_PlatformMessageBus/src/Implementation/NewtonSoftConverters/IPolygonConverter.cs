using GeoAPI.Geometries;
using Newtonsoft.Json;
using NetTopologySuite.IO;
using System;

namespace Platform.MessageBus.Implementation.NewtonSoftConverters
{
    /// <summary>
    /// Newtonsoft.Json converter storing a polygon as WKT text.
    /// </summary>
    public class IPolygonConverter : JsonConverter<IPolygon>
    {
        public override IPolygon ReadJson(JsonReader reader, Type objectType, IPolygon existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            try
            {
                string str = (string)reader.Value;

                // An empty string is written for a null polygon and read back as null.
                if (string.IsNullOrEmpty(str))
                    return null;

                IGeometry geometry = Reader.Read(str);
                // Non-polygon geometries and unparsable text give null; cancellation is still
                // rethrown.
                return geometry as IPolygon;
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
        public override void WriteJson(JsonWriter writer, IPolygon value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.AsText() ?? "");
        }

        private WKTReader Reader = new WKTReader();
    }
}
