/*
 * Converts key/value pair lists to and from JSON: the factory accepts a type whose element is a
 * KeyValuePair and builds a PairListConverter closed over its list, key and value types, which
 * reads both shapes but writes only an object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Codegen.Converters;

/// <summary>
/// Reads a list of key/value pairs (List, IList, IEnumerable, IReadOnlyList of KeyValuePair, or an array of them)
/// from either a JSON object ({"a": 1}) or an array of pairs ([{"Key": "a", "Value": 1}]); writes a JSON object.
/// </summary>
public class JsonKeyValuePairListOrArrayConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => GetPairType(typeToConvert) != null;

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var pair = GetPairType(typeToConvert)!;
        var converterType = typeof(PairListConverter<,,>).MakeGenericType(typeToConvert, pair.GenericTypeArguments[0], pair.GenericTypeArguments[1]);
        return (JsonConverter?)Activator.CreateInstance(converterType);
    }

    private static Type? GetPairType(Type type)
    {
        // Only arrays, List and the three named interfaces yield an element; a Dictionary yields
        // null.
        var element = type.IsArray ? type.GetElementType()
            : type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(IList<>)
                                     || type.GetGenericTypeDefinition() == typeof(IEnumerable<>) || type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
                ? type.GenericTypeArguments[0] : null;
        return element is { IsGenericType: true } && element.GetGenericTypeDefinition() == typeof(KeyValuePair<,>) ? element : null;
    }

    private class PairListConverter<TList, TKey, TValue> : JsonConverter<TList>
    {
        public override TList? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var list = new List<KeyValuePair<TKey, TValue>>();
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    // The property name is wrapped as an escaped JSON string and deserialized, so
                    // a key type read from strings, such as Guid, comes out typed.
                    var key = JsonSerializer.Deserialize<TKey>($"\"{JsonEncodedText.Encode(reader.GetString()!)}\"", options)!;
                    // Moves onto the value's first token; deserializing the value stops on its
                    // last token, so the loop's Read reaches the next name or EndObject.
                    reader.Read();
                    list.Add(new(key, JsonSerializer.Deserialize<TValue>(ref reader, options)!));
                }
            }
            else
                list.AddRange(JsonSerializer.Deserialize<KeyValuePair<TKey, TValue>[]>(ref reader, options) ?? []);

            // An array target gets a copy; any other target takes the List itself, which
            // implements each accepted interface.
            return (TList)(object)(typeof(TList).IsArray ? list.ToArray() : list);
        }

        public override void Write(Utf8JsonWriter writer, TList value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var pair in (IEnumerable<KeyValuePair<TKey, TValue>>)value!)
            {
                // A null key is written as an empty name; duplicate keys become repeated
                // properties, which Read keeps as separate pairs in order.
                writer.WritePropertyName(pair.Key?.ToString() ?? string.Empty);
                JsonSerializer.Serialize(writer, pair.Value, options);
            }
            writer.WriteEndObject();
        }
    }
}
