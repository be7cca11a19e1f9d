/*
 * Reads DateTimeOffset values from JSON strings and writes them with the writer's own string form.
 * An empty string gives default, a \/Date(n)\/ string gives n milliseconds after the Unix epoch at
 * offset zero, and other text goes to an invariant-culture round-trip parse.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Platform.MessageBus.Implementation.JsonConverters
{
    public class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new FormatException();

            string str = reader.GetString()!;
            if (string.IsNullOrEmpty(str))
                return default;

            // The prefix is 7 characters and the suffix 3, so Substring keeps only the
            // milliseconds: \/Date(1500)\/ gives 15,000,000 ticks past the epoch, with a zero
            // offset.
            if (str.StartsWith(@"\/Date(") && str.EndsWith(@")\/"))
                return new DateTimeOffset(long.Parse(str.Substring(7, str.Length - 10)) * TimeSpan.TicksPerMillisecond + UnixEpoch.Ticks, TimeSpan.Zero);

            return DateTimeOffset.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }

        private static DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }
}
