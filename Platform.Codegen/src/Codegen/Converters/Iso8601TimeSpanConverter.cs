/*
 * Reads and writes TimeSpan values as ISO 8601 duration strings through XmlConvert, so 1 hour 30
 * minutes becomes "PT1H30M".
 */
using System.Text.Json.Serialization;
using System.Xml;

namespace Platform.Codegen.Converters;

class Iso8601TimeSpanConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(ref System.Text.Json.Utf8JsonReader reader, Type type, System.Text.Json.JsonSerializerOptions options)
    {
        return XmlConvert.ToTimeSpan(reader.GetString()!);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, TimeSpan value, System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStringValue( XmlConvert.ToString(value));
    }
}
