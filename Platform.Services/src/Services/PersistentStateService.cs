using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Platform.DependencyInjection;

namespace Platform.Services;

/// <summary>
/// Provides a platform-implementation of the <see cref="IPersistentStateService"/> interface that
/// manages serializing and deserializing application state.
/// </summary>
[Singleton(typeof(IPersistentStateService))]
public class PersistentStateService : IPersistentStateService
{
    private readonly IConfiguration Configuration;

    private readonly JsonSerializerOptions JsonOptions;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="configuration">An <see cref="IConfiguration"/> instance.</param>
    public PersistentStateService(
        IConfiguration configuration)
    {
        Configuration = configuration;

        // Options only affect saving; loading deserializes with the default serializer options, so
        // default-valued members are left out of the file and come back as the type's own initial
        // values.
        JsonOptions = new JsonSerializerOptions();
        JsonOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault;
        JsonOptions.IgnoreReadOnlyProperties = true;
        JsonOptions.IgnoreReadOnlyFields = true;
        JsonOptions.WriteIndented = true;
    }

    /// <summary>
    /// Loads a state model of the specified type from persistent storage. If the state is empty, the specified
    /// callback is used to obtain the default state.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="defaultCallback">A callback invoked when the storage is empty and the default state is
    /// needed.</param>
    /// <returns>An instance of <typeparamref name="TModel"/>.</returns>
    public async Task<TModel> LoadUserStateAsync<TModel>(
        Func<TModel> defaultCallback,
        CancellationToken cancellationToken)
    {
        // Types marked with OptionsRegistrationAttribute are stored under their configured
        // section; other types use the whole file as their state.
        var attribute = typeof(TModel).GetCustomAttribute<OptionsRegistrationAttribute>();

        if (attribute is not null)
        {
            return await LoadUserStateAsync(
                attribute.Section,
                defaultCallback,
                cancellationToken);
        }

        return await LoadUserStateAsync(
            null,
            defaultCallback,
            cancellationToken);
    }

    /// <summary>
    /// Loads a state model of the specified type from persistent storage. If the state is empty, the specified
    /// callback is used to obtain the default state.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="defaultCallback">A callback invoked when the storage is empty and the default state is
    /// needed.</param>
    /// <returns>An instance of <typeparamref name="TModel"/>.</returns>
    public async Task<TModel> LoadUserStateAsync<TModel>(
        string key,
        Func<TModel> defaultCallback,
        CancellationToken cancellationToken)
    {
        // Without a configured data path nothing is persisted, so loading always falls back to the
        // default state.
        var path = Configuration["App:LocalDataPath"];

        if (string.IsNullOrEmpty(path))
        {
            return defaultCallback();
        }

        var filepath = Path.Join(path, "usersettings.json");

        if (!File.Exists(filepath))
        {
            return defaultCallback();
        }

        // parse
        var root = JsonDocument.Parse(
            await File.ReadAllTextAsync(filepath, cancellationToken))
            .RootElement;

        // navigate
        if (!string.IsNullOrEmpty(key))
        {
            var parts = key.Split(":");

            foreach (var part in parts)
            {
                // root-keyed {}
                if (string.IsNullOrEmpty(part))
                {
                    break;
                }

                // A missing segment yields the default state rather than null; TryGetProperty only
                // works on objects and throws for other element kinds.
                if (!root.TryGetProperty(part, out root))
                {
                    return defaultCallback();
                }
            }
        }

        // deserialize
        var json = root.GetRawText();

        // A JSON null at the section returns null (or default for value types), not the callback
        // result.
        return JsonSerializer.Deserialize<TModel>(json);
    }


    /// <summary>
    /// Saves a persistent state model using this state service.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="model">The state model to save.</param>
    public async Task SaveUserStateAsync<TModel>(
        TModel model,
        CancellationToken cancellationToken)
    {
        var attribute = typeof(TModel).GetCustomAttribute<OptionsRegistrationAttribute>();

        if (attribute is not null)
        {
            await SaveUserStateAsync(
                attribute.Section,
                model,
                cancellationToken);
        }
        else
        {
            await SaveUserStateAsync(
                null,
                model,
                cancellationToken);
        }
    }

    /// <summary>
    /// Saves a persistent state model using this state service.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="model">The state model to save.</param>
    public async Task SaveUserStateAsync<TModel>(
        string key,
        TModel model,
        CancellationToken cancellationToken)
    {
        var path = Configuration["App:LocalDataPath"];

        // With no data path configured, saving is silently skipped.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var filepath = Path.Join(path, "usersettings.json");

        // The existing file is re-read so the other sections survive; only the section named by
        // the key is replaced.
        var root = JsonDocument.Parse(
            File.Exists(filepath) ? await File.ReadAllTextAsync(filepath) : "{}")
            .RootElement;

        var sourceContents = GetContents(
            root,
            key,
            model);

        // The directory is created only after the merged contents are built, so a failed parse or
        // serialization leaves the disk untouched.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        await File.WriteAllTextAsync(filepath, sourceContents.GetRawText());
    }

    /// <summary>
    /// Returns a copy of element with target written at the colon-separated key path. A null or
    /// empty key, or one starting with ":", replaces the whole document with target.
    /// </summary>
    private JsonElement GetContents<TModel>(
        JsonElement element,
        string key,
        TModel target)
    {
        var keys = key?.Split(":");

        if (keys is null || keys.Length == 0 || string.IsNullOrEmpty(keys[0]))
        {
            return JsonDocument.Parse(
                JsonSerializer.Serialize(target, JsonOptions))
                .RootElement;
        }

        var top = keys[0];
        // Worked example: key "A:B:C" gives top "A" and remaining key "B:C".
        key = string.Join(":", keys.Skip(1));

        // parse document into dictionary
        var json = element.GetRawText();

        // The element must be a JSON object; any other kind makes this deserialization throw.
        var dictionary = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);

        if (string.IsNullOrEmpty(key))
        {
            // no more keys: replace the value with the target
            dictionary[top] = JsonDocument.Parse(JsonSerializer.Serialize(target, JsonOptions))
                .RootElement;
        }
        else
        {
            // more keys: write into the existing child object, or a new one if there is none
            var contents = dictionary.TryGetValue(top, out var existing) && existing.ValueKind == JsonValueKind.Object
                ? existing
                : JsonDocument.Parse("{}").RootElement;

            dictionary[top] = GetContents(
                contents,
                key,
                target);
        }

        var serialized = JsonSerializer.Serialize(dictionary, JsonOptions);

        return JsonDocument.Parse(serialized).RootElement;
    }
}
