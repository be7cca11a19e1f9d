using System.Diagnostics.CodeAnalysis;
using Platform.DependencyInjection;
using Platform.Models;

namespace Platform.Services;

/// <summary>
/// Provides an associative map that is used to resolve types to unique names.
/// </summary>
[Singleton(typeof(ITypeMapper))]
internal class TypeMapper : ITypeMapper
{
    /// <summary>
    /// An object used to lock internal data structures.
    /// </summary>
    private static object lockObject = new object();

    /// <summary>
    /// A map identifying all known type maps.
    /// </summary>
    private static Dictionary<Type, TypeMapperMap> maps = new Dictionary<Type, TypeMapperMap>();

    internal static void Add<TBase, TType>(string format = null)
    {
        Add(typeof(TBase), typeof(TType), format);
    }

    internal static void Add(Type mapType, Type type, string format = null)
    {
        // Create a mapper info instance using class values.

        format = format ?? "{0}";

        // format placeholders: {0} type name, {1} type full name, {2} map type name, {3} map type
        // full name. Example: "{2}.{0}" gives "Base.Derived".
        var name = string.Format(
            format,
            type.Name,
            type.FullName,
            mapType.Name,
            mapType.FullName);

        // Create a map, if necessary, and populate the map with
        // the new info.

        lock (lockObject)
        {
            if (!maps.TryGetValue(mapType, out var map))
            {
                maps[mapType] = map = new TypeMapperMap();
            }

            // Re-adding a type overwrites its name, but the old name still maps back to the type
            // in InfoByName.
            map.InfoByType[type] = name;
            // Two types producing the same name leave the later one in InfoByName.
            map.InfoByName[name] = type;
        }
    }

    /// <summary>
    /// Returns null when either the map or the name is unknown.
    /// </summary>
    public Type this[Type mapType, string name]
        => TryGetType(
            mapType,
            name,
            out var type)
            ? type
            : null;

    public string this[Type mapType, Type type]
        => TryGetName(
            mapType,
            type,
            out var name)
            ? name
            : null;

    /// <summary>
    /// Exposes the shared static dictionary directly; reads here do not take lockObject.
    /// </summary>
    public IReadOnlyDictionary<Type, TypeMapperMap> Maps
        => maps;

    public TypeMapperMap[] GetMaps()
    {
        return Maps.Values.ToArray();
    }

    public bool TryGetMap(Type mapType, [MaybeNullWhen(false)] out TypeMapperMap map)
    {
        return Maps.TryGetValue(mapType, out map);
    }

    public bool TryGetName(Type mapType, Type type, [MaybeNullWhen(false)] out string name)
    {
        if (!Maps.TryGetValue(mapType, out var map))
        {
            name = null;
            return false;
        }

        return map.InfoByType.TryGetValue(type, out name);
    }

    public bool TryGetType(Type mapType, string name, [MaybeNullWhen(false)] out Type type)
    {
        if (!Maps.TryGetValue(mapType, out var map))
        {
            type = null;
            return false;
        }

        return map.InfoByName.TryGetValue(name, out type);
    }
}
