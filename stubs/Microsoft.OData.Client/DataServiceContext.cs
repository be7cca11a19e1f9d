// Stand-in for Microsoft.OData.Client (not served by NuGet), written from this project's callers (Platform.OpenData's
// HttpDataServiceContext and DataServiceQueryExtensions): a client context that sends OData requests through the
// message its RequestPipeline.OnMessageCreating makes (Platform.OpenData sends them over the HttpClient it is given), reads the
// JSON answers into client objects, and tracks the objects it reads or is given to send added/changed/deleted
// entities with SaveChangesAsync.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.OData.Edm;

namespace Microsoft.OData.Client;

public class DataServiceClientFormat
{
    /// <summary>Gives the service's model (key names, structural properties).</summary>
    public Func<IEdmModel>? LoadServiceModel { get; set; }

    /// <summary>
    /// The body is empty in this stub, and requests always carry JSON. The library's UseJson
    /// switches the context to JSON and reads the model from LoadServiceModel.
    /// </summary>
    public void UseJson() { }
}

public class DataServiceClientRequestPipelineConfiguration
{
    public Func<DataServiceClientRequestMessageArgs, DataServiceClientRequestMessage>? OnMessageCreating { get; set; }
}

public class DataServiceClientConfigurations
{
    public DataServiceClientRequestPipelineConfiguration RequestPipeline { get; } = new();
}

public class DataServiceContext
{
    private enum EntityStates { Unchanged, Added, Modified, Deleted }

    private sealed class Descriptor(object entity, string entitySet, EntityStates state)
    {
        public object Entity { get; } = entity;
        public string EntitySet { get; } = entitySet;
        public EntityStates State { get; set; } = state;
    }

    private readonly List<Descriptor> _changes = [];
    private readonly ConditionalWeakTable<object, Descriptor> _tracked = new();
    private IEdmModel? _model;

    public DataServiceContext() : this(null!, ODataProtocolVersion.V4) { }

    /// <summary>
    /// The protocol version argument is ignored here. The library keeps it as MaxProtocolVersion.
    /// </summary>
    public DataServiceContext(Uri serviceRoot, ODataProtocolVersion maxProtocolVersion)
    {
        BaseUri = serviceRoot;
    }

    public Uri BaseUri { get; set; }
    public Func<Type, string>? ResolveName { get; set; }
    public Func<string, Type>? ResolveType { get; set; }
    public DataServiceClientFormat Format { get; } = new();
    public DataServiceClientConfigurations Configurations { get; } = new();

    internal JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private IEdmModel? Model => _model ??= Format.LoadServiceModel?.Invoke();

    public DataServiceQuery<T> CreateQuery<T>(string entitySetName) => new(this, entitySetName);

    /// <summary>The client type named typeName: typeName with the server namespace replaced by the client's, searched in the loaded assemblies.</summary>
    protected Type DefaultResolveType(string typeName, string fullNamespace, string languageDependentNamespace)
    {
        if (string.IsNullOrEmpty(typeName))
            return null!;
        var clientName = typeName.StartsWith(fullNamespace + ".", StringComparison.Ordinal)
            ? languageDependentNamespace + typeName.Substring(fullNamespace.Length)
            : typeName;
        return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(clientName, false)).FirstOrDefault(t => t != null)!;
    }

    public void AddObject(string entitySetName, object entity)
    {
        if (_tracked.TryGetValue(entity, out _))
            throw new InvalidOperationException("The context is already tracking the entity.");
        var descriptor = new Descriptor(entity, entitySetName, EntityStates.Added);
        _tracked.Add(entity, descriptor);
        _changes.Add(descriptor);
    }

    public void UpdateObject(object entity)
    {
        var descriptor = GetDescriptor(entity);
        if (descriptor.State == EntityStates.Unchanged)
        {
            descriptor.State = EntityStates.Modified;
            _changes.Add(descriptor);
        }
    }

    public void DeleteObject(object entity)
    {
        var descriptor = GetDescriptor(entity);
        if (descriptor.State == EntityStates.Added)
        {
            _changes.Remove(descriptor);
            _tracked.Remove(entity);
            return;
        }
        if (descriptor.State == EntityStates.Unchanged)
            _changes.Add(descriptor);
        descriptor.State = EntityStates.Deleted;
    }

    /// <summary>Sends each change in the order made: POST to the entity set, PATCH and DELETE to the entity's key.</summary>
    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var change in _changes.ToList())
        {
            var (method, uri) = change.State switch
            {
                EntityStates.Added => ("POST", CreateUri(change.EntitySet)),
                EntityStates.Modified => ("PATCH", CreateUri(KeyPath(change.EntitySet, change.Entity))),
                _ => ("DELETE", CreateUri(KeyPath(change.EntitySet, change.Entity))),
            };
            var body = change.State == EntityStates.Deleted ? null : Serialize(change.Entity);
            var answer = await SendAsync(method, uri, body, cancellationToken);

            _changes.Remove(change);
            if (change.State == EntityStates.Deleted)
            {
                _tracked.Remove(change.Entity);
                continue;
            }
            // The created entity as the service answers it (keys it set) is copied onto the client object.
            if (answer is JsonObject created)
                CopyInto(created, change.Entity);
            change.State = EntityStates.Unchanged;
        }
    }

    internal async Task<List<T>> ExecuteAsync<T>(string entitySet, string relativeUri, CancellationToken cancellationToken)
    {
        var answer = await SendAsync("GET", CreateUri(relativeUri), null, cancellationToken);
        var items = answer?["value"] is JsonArray array ? array.ToList() : [answer];
        var result = new List<T>();
        foreach (var item in items.OfType<JsonObject>())
        {
            var type = item["@odata.type"]?.GetValue<string>() is { } name && ResolveType?.Invoke(name.TrimStart('#')) is { } resolved && typeof(T).IsAssignableFrom(resolved)
                ? resolved : typeof(T);
            var entity = (T)item.Deserialize(type, JsonOptions)!;
            // This stub tracks objects by reference, so an entity read twice gives two tracked
            // objects. The library matches entities by their identity and, under its default merge
            // option, returns the instance it already tracks.
            if (entity != null && !type.IsValueType && type != typeof(string) && !_tracked.TryGetValue(entity, out _))
                _tracked.Add(entity, new Descriptor(entity, entitySet, EntityStates.Unchanged));
            result.Add(entity!);
        }
        return result;
    }

    private Descriptor GetDescriptor(object entity)
        => _tracked.TryGetValue(entity, out var descriptor) ? descriptor : throw new InvalidOperationException("The context is not tracking the entity.");

    private IEdmStructuredType? FindType(Type clientType)
    {
        var name = ResolveName?.Invoke(clientType) ?? clientType.FullName!;
        return Model?.FindDeclaredType(name) as IEdmStructuredType
               ?? Model?.SchemaElements.OfType<IEdmStructuredType>().FirstOrDefault(t => ((IEdmNamedElement)t).Name == clientType.Name);
    }

    private string KeyPath(string entitySet, object entity)
    {
        var keyNames = (FindType(entity.GetType()) as IEdmEntityType)?.Key().Select(k => k.Name).ToList()
                       ?? throw new InvalidOperationException($"The service model has no entity type for {entity.GetType().Name}.");
        var values = keyNames.Select(k => DataServiceQueryProvider.FormatLiteral(entity.GetType().GetProperty(k)?.GetValue(entity))).ToList();
        return keyNames.Count == 1 ? $"{entitySet}({values[0]})" : $"{entitySet}({string.Join(",", keyNames.Select((k, i) => $"{k}={values[i]}"))})";
    }

    /// <summary>The entity's structural properties (those the model names, else all): navigation values are not sent.</summary>
    private string Serialize(object entity)
    {
        var node = JsonSerializer.SerializeToNode(entity, entity.GetType(), JsonOptions)!.AsObject();
        if (FindType(entity.GetType()) is { } type)
        {
            var names = type.StructuralProperties().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var property in node.Select(p => p.Key).Where(k => !names.Contains(k)).ToList())
                node.Remove(property);
        }
        return node.ToJsonString();
    }

    private void CopyInto(JsonObject answer, object entity)
    {
        var fresh = answer.Deserialize(entity.GetType(), JsonOptions);
        foreach (var property in entity.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && answer.Any(a => string.Equals(a.Key, p.Name, StringComparison.OrdinalIgnoreCase))))
            property.SetValue(entity, property.GetValue(fresh));
    }

    private Uri CreateUri(string relative) => new(BaseUri.ToString().TrimEnd('/') + "/" + relative);

    private async Task<JsonNode?> SendAsync(string method, Uri uri, string? body, CancellationToken cancellationToken)
    {
        var headers = new Dictionary<string, string>
        {
            ["OData-Version"] = "4.0",
            ["OData-MaxVersion"] = "4.0",
            ["Accept"] = "application/json;odata.metadata=minimal",
        };
        if (body != null)
            headers["Content-Type"] = "application/json;odata.metadata=minimal";
        if (method != "GET")
            headers["Prefer"] = "return=representation";

        var pipeline = Configurations.RequestPipeline.OnMessageCreating
                       ?? throw new InvalidOperationException("RequestPipeline.OnMessageCreating makes the request messages; none is set.");
        var message = pipeline(new DataServiceClientRequestMessageArgs(method, uri, headers));
        if (body != null)
        {
            var stream = message.GetStream();
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body), cancellationToken);
        }
        using var registration = cancellationToken.Register(message.Abort);
        var response = await Task.Factory.FromAsync(message.BeginGetResponse, message.EndGetResponse, null);

        using var reader = new StreamReader(response.GetStream());
        var text = await reader.ReadToEndAsync(cancellationToken);
        // An error status gives InvalidOperationException in this stub. The library throws its own
        // types, such as DataServiceQueryException for queries and DataServiceRequestException for
        // saves.
        if (response.StatusCode >= 400)
            throw new InvalidOperationException($"{method} {uri} answered {response.StatusCode}: {text}");
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
}
