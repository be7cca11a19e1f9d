/*
 * Lets System.Text.Json read and write TimeSpan as ISO 8601 duration strings through
 * Iso8601DurationConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Converters;

public class JsonIso8601DurationTimeSpanConverter : JsonConverter<TimeSpan>
{
    /// <summary>
    /// JSON null is left to the serializer and never reaches Read.
    /// </summary>
    public override bool HandleNull => false;

    public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        { throw new JsonException("TimeSpan can only be read from a string"); }

        // Non-ISO text falls back to TimeSpan.Parse, so 01:30:00 is also read; text neither
        // accepts throws.
        string value = reader.GetString();
        if (!Iso8601DurationConverter.TryParse(value, out TimeSpan result))
        {
            return TimeSpan.Parse(value);
        }
        return result;
    }

    public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(Iso8601DurationConverter.Format(value));
    }
}
