/*
 * Serializes values of a base type with a leading "$type" property that names the concrete type,
 * and reads that property back to choose which type to build. TypeMapper maps keys to types and
 * types to keys. On read, a copy of the reader scans ahead for "$type", and then the original
 * reader goes to the serializer with the chosen type. On write, the key is written first and the
 * value's own properties follow. Both paths use options without this converter.
 */
using Platform.DependencyInjection;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Linq.Expressions.Expression;

namespace Platform.ServerSentEvents.JsonConverters;

[Singleton(typeof(JsonConverter))]
public abstract class TypeMapJsonConverterBase<TBaseClass> : JsonConverter<TBaseClass>
{
    private readonly Platform.DependencyInjection.ITypeMapper TypeMapper;

    public TypeMapJsonConverterBase(Platform.DependencyInjection.ITypeMapper typeMapper)
    {
        TypeMapper = typeMapper;
    }

    public override bool CanConvert(Type type) => typeof(TBaseClass).IsAssignableFrom(type);

    public override TBaseClass? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException();
        }
        var type = ReadType(reader);
        // ReadType got a copy of the struct reader, so this reader still sits on the start of the
        // object.
        return (TBaseClass?)JsonSerializer.Deserialize(ref reader, type, WithoutThisConverter(options));
    }

    /// <summary>
    /// Removing this instance keeps the nested serializer from calling back into this converter and
    /// recursing.
    /// </summary>
    private JsonSerializerOptions WithoutThisConverter(JsonSerializerOptions options)
    {
        var copy = new JsonSerializerOptions(options);
        copy.Converters.Remove(this);
        return copy;
    }

    private Type ReadType(Utf8JsonReader reader)
    {
        while (reader.Read())
        {
            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                break;
            }
            var propertyName = reader.GetString();
            if (propertyName == "$type")
            {
                if (!reader.Read() || reader.TokenType != JsonTokenType.String)
                {
                    throw new JsonException();
                }
                var key = reader.GetString();
                var type = TypeMapper[key];
                // An unknown key, or a type outside TBaseClass, falls back to the base type
                // instead of failing.
                if (type is null || !typeof(TBaseClass).IsAssignableFrom(type))
                {
                    return typeof(TBaseClass);
                }
                return type;
            }
            else
            {
                // On a property name, Skip moves past that property's whole value, nested objects
                // included.
                reader.Skip();
            }
        }
        return typeof(TBaseClass);
    }

    public override void Write(Utf8JsonWriter writer, TBaseClass value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        var key = TypeMapper[value.GetType()];
        if (key is null)
        {
            throw new NotSupportedException();
        }
        writer.WriteString("$type", key);
        // Serializing to an element lets its properties be copied into the same object after
        // "$type".
        var jsonElement = JsonSerializer.SerializeToElement(value, value.GetType(), WithoutThisConverter(options));
        foreach (var element in jsonElement.EnumerateObject())
        {
            element.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
}
