/*
 * Reads and writes TimeSpan values as JSON strings. Text starting with P is parsed only as an ISO
 * 8601 duration, and other text only with invariant TimeSpan parsing. Empty text and text that
 * neither parser accepts both give TimeSpan.Zero.
 */
using Platform.Implementation;
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Platform.MessageBus.Implementation.JsonConverters
{
    public class TimeSpanConverter : JsonConverter<TimeSpan>
    {
        public override TimeSpan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new FormatException();

            string str = reader.GetString()!;
            if (string.IsNullOrEmpty(str))
                return TimeSpan.Zero;

            TimeSpan duration;

            // The P check routes the text to exactly one parser, so a failed duration such as "PX"
            // is never retried as clock text.
            if(str.StartsWith("P") && Iso8601Duration.TryParse(str, out duration))
                return duration;

            if (!str.StartsWith("P") && TimeSpan.TryParse(str, CultureInfo.InvariantCulture, out duration))
                return duration;
            
            return TimeSpan.Zero;
        }

        public override void Write(Utf8JsonWriter writer, TimeSpan value, JsonSerializerOptions options)
        {
            // ToString gives the constant format, e.g. 1 h 30 min as "01:30:00", which the non-P
            // branch of Read parses back.
            string duration = value.ToString() ?? "";

            writer.WriteStringValue(duration);
        }
    }
}
