/*
 * Turns event objects into pooled JSON byte buffers and parses JSON text back into objects. The
 * constructor builds one option set per format, each with the injected converters and, when a type
 * mapper exists, a resolver that uses it; Serialize and Deserialize pick the set by format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Platform.DependencyInjection;
using Platform.Memory;
using Platform.Services;

namespace Platform.ServerSentEvents.Services;

/// <inheritdoc />
[Singleton(typeof(IServerSentEventSerializer))]
internal class ServerSentEventSerializer : IServerSentEventSerializer
{
    private readonly JsonConverter[] Converters;
    private readonly Platform.DependencyInjection.ITypeMapper TypeMapper;
    private readonly IMemoryPool<byte> MemoryPool;
    private readonly JsonSerializerOptions JsonOptionsFlat;
    private readonly JsonSerializerOptions JsonOptionsRecursive;

    public ServerSentEventSerializer(IEnumerable<JsonConverter> converters, IOptionalService<Platform.DependencyInjection.ITypeMapper> mapper, IMemoryPool<byte> memoryPool)
    {
        Converters = converters.ToArray();
        TypeMapper = mapper.Value;
        MemoryPool = memoryPool;
        // Converters and TypeMapper must already be assigned here, because CreateOptions reads
        // them through AddConverters and AddTypeMappers.
        JsonOptionsFlat = CreateOptions(ServerSentEventSubscriptionFormat.Flat);
        JsonOptionsRecursive = CreateOptions(ServerSentEventSubscriptionFormat.Recursive);
    }

    private JsonSerializerOptions CreateOptions(ServerSentEventSubscriptionFormat format)
    {
        // Flat writes null in place of a reference that would close a cycle, while Recursive
        // writes $id/$ref metadata; default values are omitted and enums are written as names.
        var options = new JsonSerializerOptions()
        {
            ReferenceHandler = format == ServerSentEventSubscriptionFormat.Flat ? ReferenceHandler.IgnoreCycles : ReferenceHandler.Preserve,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            Converters = { new JsonStringEnumConverter() }
        };
        // Injected converters follow the string-enum converter, and System.Text.Json uses the
        // first converter that handles a type, so enums stay names.
        AddConverters(options);
        AddTypeMappers(options);
        return options;
    }

    /// <summary>
    /// Adds custom Json converters.
    /// </summary>
    /// <param name="options"></param>
    private void AddConverters(JsonSerializerOptions options)
    {
        foreach (var converter in Converters)
        {
            options.Converters.Add(converter);
        }
    }

    private void AddTypeMappers(JsonSerializerOptions options)
    {
        // Without a mapper the default type info resolver is kept.
        if (TypeMapper == null)
        {
            return;
        }
        options.TypeInfoResolver = new TypeMapperJsonTypeInfoResolver(TypeMapper);
    }

    /// <inheritdoc />
    public MemoryBuffer<byte> Serialize(object data, ServerSentEventSubscriptionFormat format)
    {
        using var stream = new MemoryPoolStream(MemoryPool);
        var options = format == ServerSentEventSubscriptionFormat.Flat ? JsonOptionsFlat : JsonOptionsRecursive;
        // The runtime type is used, so members of derived types are written; a null data throws
        // here.
        JsonSerializer.Serialize(stream, data, data.GetType(), options);
        return stream.GetBuffer();
    }

    /// <inheritdoc />
    public object Deserialize(ReadOnlySpan<char> source, Type type, ServerSentEventSubscriptionFormat format)
    {
        var options = format == ServerSentEventSubscriptionFormat.Flat ? JsonOptionsFlat : JsonOptionsRecursive;
        // Text must be read with the format it was written in, since only Recursive resolves
        // $id/$ref metadata.
        return JsonSerializer.Deserialize(source, type, options);
    }
}
