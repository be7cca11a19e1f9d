/*
 * Reads DateTime values from JSON strings and writes them with the writer's own string form. An
 * empty string gives default, a \/Date(n)\/ string gives n milliseconds after the Unix epoch in
 * UTC, and any other text goes to an invariant-culture round-trip parse.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.MessageBus.Implementation.JsonConverters
{
    public class DateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                throw new FormatException();

            string str = reader.GetString()!;
            if (string.IsNullOrEmpty(str))
                return default;

            // The prefix is 7 characters and the suffix 3, so the Substring keeps only the number:
            // \/Date(1000)\/ gives 1000 ms, that is 10,000,000 ticks, one second after the epoch.
            if (str.StartsWith(@"\/Date(") && str.EndsWith(@")\/"))
                return new DateTime(long.Parse(str.Substring(7, str.Length - 10)) * TimeSpan.TicksPerMillisecond + UnixEpoch.Ticks, DateTimeKind.Utc);

            return DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }

        private static DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
