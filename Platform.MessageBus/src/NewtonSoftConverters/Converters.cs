/*
 * Newtonsoft.Json converters that set how geometry, date and time values, string dictionaries,
 * hash sets and queryables appear in JSON. Dates and times use round-trip "o" text and time spans
 * use constant "c" text. The nullable variants write JSON null and read null or empty text as
 * null. TimespanConverter.Parse is shared by both time span converters. Collections are written
 * item by item through the serializer, so converters registered for the item type still apply.
 */
using System.Collections;
using System.Globalization;
using System.Xml;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.MessageBus.NewtonSoftConverters
{
    /// <summary>
    /// A MultiPolygon as WKT text; an empty string stands for null.
    /// </summary>
    public class MultiPolygonConverter : JsonConverter<MultiPolygon>
    {
        public override MultiPolygon? ReadJson(JsonReader reader, Type objectType, MultiPolygon? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A token that is not a string, such as JSON null, gives null text and so a null
            // result.
            var text = reader.Value as string;
            // The WKT is parsed as any geometry; the as cast turns a shape that is not a
            // MultiPolygon into null rather than an error.
            return string.IsNullOrEmpty(text) ? null : new WKTReader().Read(text) as MultiPolygon;
        }

        /// <summary>
        /// Null is written as an empty string, not JSON null, which the read side turns back into
        /// null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, MultiPolygon? value, JsonSerializer serializer) => writer.WriteValue(value?.AsText() ?? "");
    }

    /// <summary>
    /// ISO 8601 text with offset ("o"); reads any text DateTimeOffset parses.
    /// </summary>
    public class DateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// A value the reader already parsed as DateTimeOffset is used as it is; any other token
        /// value, a DateTime included, is turned into invariant text and parsed.
        /// </summary>
        public override DateTimeOffset ReadJson(JsonReader reader, Type objectType, DateTimeOffset existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.Value is DateTimeOffset value ? value : DateTimeOffset.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// The "o" format writes the offset and seven fractional digits, so the value reads back
        /// unchanged.
        /// </summary>
        public override void WriteJson(JsonWriter writer, DateTimeOffset value, JsonSerializer serializer) => writer.WriteValue(value.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// ISO 8601 text keeping the kind ("o"); an empty string reads as the default value.
    /// </summary>
    public class DateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime ReadJson(JsonReader reader, Type objectType, DateTime existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Whether the reader has already parsed the date depends on its DateParseHandling
            // setting.
            if (reader.Value is DateTime value) return value;
            var text = reader.Value as string;
            // With RoundtripKind, a trailing Z reads as Utc and text without an offset reads as
            // Unspecified.
            return string.IsNullOrEmpty(text) ? default : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override void WriteJson(JsonWriter writer, DateTime value, JsonSerializer serializer) => writer.WriteValue(value.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// TimeSpan text ("c"); reads that form or an ISO 8601 duration (PT1H30M).
    /// </summary>
    public class TimespanConverter : JsonConverter<TimeSpan>
    {
        /// <summary>
        /// Text starting with P or -P is an ISO 8601 duration, so P1DT2H gives 1.02:00:00. Anything
        /// else goes to TimeSpan.Parse, so 1.02:03:04 is one day, two hours, three minutes and four
        /// seconds.
        /// </summary>
        internal static TimeSpan Parse(string text) => text.StartsWith('P') || text.StartsWith("-P") ? XmlConvert.ToTimeSpan(text) : TimeSpan.Parse(text, CultureInfo.InvariantCulture);

        public override TimeSpan ReadJson(JsonReader reader, Type objectType, TimeSpan existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var text = reader.Value as string;
            // An empty or non-string token reads as zero.
            return string.IsNullOrEmpty(text) ? TimeSpan.Zero : Parse(text);
        }

        /// <summary>
        /// "c" writes [-][d.]hh:mm:ss[.fffffff], which Parse reads back through TimeSpan.Parse.
        /// </summary>
        public override void WriteJson(JsonWriter writer, TimeSpan value, JsonSerializer serializer) => writer.WriteValue(value.ToString("c", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads like DateTimeConverter, but JSON null and empty text read as null, and null is written
    /// as JSON null.
    /// </summary>
    public class NullableDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.Value is DateTime value) return value;
            var text = reader.Value as string;
            return string.IsNullOrEmpty(text) ? null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull(); else writer.WriteValue(value.Value.ToString("o", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Reads like DateTimeOffsetConverter, except that JSON null and empty text give null.
    /// </summary>
    public class NullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
    {
        public override DateTimeOffset? ReadJson(JsonReader reader, Type objectType, DateTimeOffset? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.Value is DateTimeOffset value) return value;
            var text = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(text) ? null : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override void WriteJson(JsonWriter writer, DateTimeOffset? value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull(); else writer.WriteValue(value.Value.ToString("o", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// There is no explicit null-token check here: a null token has no string value, so it reads as
    /// null through the empty test.
    /// </summary>
    public class NullableTimespanConverter : JsonConverter<TimeSpan?>
    {
        public override TimeSpan? ReadJson(JsonReader reader, Type objectType, TimeSpan? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var text = reader.Value as string;
            return string.IsNullOrEmpty(text) ? null : TimespanConverter.Parse(text);
        }

        public override void WriteJson(JsonWriter writer, TimeSpan? value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull(); else writer.WriteValue(value.Value.ToString("c", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A string dictionary as a plain JSON object (no "$type").
    /// </summary>
    public class StringDictionaryConverter : JsonConverter<Dictionary<string, string>>
    {
        public override Dictionary<string, string>? ReadJson(JsonReader reader, Type objectType, Dictionary<string, string>? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var result = new Dictionary<string, string>();
            foreach (var property in JObject.Load(reader).Properties())
            {
                // The "$type" property is skipped. JSON null values are kept as null entries, and
                // other values, numbers and nested objects included, are stored as their JToken
                // text.
                if (property.Name != "$type") result[property.Name] = property.Value.Type == JTokenType.Null ? null! : property.Value.ToString();
            }
            return result;
        }

        public override void WriteJson(JsonWriter writer, Dictionary<string, string>? value, JsonSerializer serializer)
        {
            if (value == null) { writer.WriteNull(); return; }
            writer.WriteStartObject();
            foreach (var kv in value)
            {
                writer.WritePropertyName(kv.Key);
                writer.WriteValue(kv.Value);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// A HashSet&lt;T&gt; as a JSON array of its items.
    /// </summary>
    public class HashSetConverter : JsonConverter
    {
        /// <summary>
        /// Only a constructed HashSet&lt;T&gt; matches; a subclass or another set type does not.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(HashSet<>);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            // The items are read as a List<T> and passed to the HashSet<T> constructor, so
            // duplicates in the JSON array collapse to one item.
            var listType = typeof(List<>).MakeGenericType(objectType.GetGenericArguments()[0]);
            return Activator.CreateInstance(objectType, serializer.Deserialize(reader, listType));
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (IEnumerable)value!) serializer.Serialize(writer, item);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// An IQueryable&lt;T&gt; as a JSON array of its items (it is run when written), read back as an
    /// in-memory queryable.
    /// </summary>
    public class QueryableConverter : JsonConverter
    {
        private static Type? GetItemType(Type type)
        {
            // Either the type itself is IQueryable<T>, or the first IQueryable<> interface it
            // implements gives T; for example, IOrderedQueryable<int> yields int.
            var queryable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IQueryable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IQueryable<>));
            return queryable?.GetGenericArguments()[0];
        }

        /// <summary>
        /// A type with no IQueryable&lt;T&gt; among its interfaces is left to other converters.
        /// </summary>
        public override bool CanConvert(Type objectType) => GetItemType(objectType) != null;

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            // The array is read as a List<T>, with T taken from the target type, so all items are
            // loaded before being wrapped.
            var items = (IEnumerable)serializer.Deserialize(reader, typeof(List<>).MakeGenericType(GetItemType(objectType)!))!;
            // The queryable wraps the in-memory list, so later query operators run in memory.
            return Queryable.AsQueryable(items);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (IEnumerable)value!) serializer.Serialize(writer, item);
            writer.WriteEndArray();
        }
    }
}
