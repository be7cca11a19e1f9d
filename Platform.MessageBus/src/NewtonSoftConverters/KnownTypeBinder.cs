using Newtonsoft.Json.Serialization;

namespace Platform.MessageBus.NewtonSoftConverters
{
    /// <summary>
    /// Names content types for "$type": a type the type mapper knows travels under its mapped name,
    /// any other under its full name and assembly. Reading resolves mapped names first, then full
    /// names only from assemblies already loaded in this process (none is loaded for a name).
    /// </summary>
    public class KnownTypeBinder : ISerializationBinder
    {
        private readonly Platform.DependencyInjection.ITypeMapper? TypeMapper;

        public KnownTypeBinder(Platform.DependencyInjection.ITypeMapper? typeMapper)
        {
            TypeMapper = typeMapper;
        }

        public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
        {
            var mapped = TypeMapper?[serializedType];
            if (mapped != null)
            {
                assemblyName = null;
                typeName = mapped;
                return;
            }
            assemblyName = serializedType.Assembly.GetName().Name;
            typeName = serializedType.FullName;
        }

        public Type BindToType(string? assemblyName, string typeName)
        {
            if (assemblyName == null && TypeMapper?[typeName] is Type mapped)
            {
                return mapped;
            }

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var type = assemblies
                .Where(a => assemblyName == null || a.GetName().Name == assemblyName)
                .Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null);

            // Generic arguments name their own assemblies: Type.GetType resolves them, but only
            // against loaded assemblies.
            type ??= Type.GetType($"{typeName}, {assemblyName}", n => assemblies.FirstOrDefault(a => a.GetName().Name == n.Name), null, false);

            return type ?? throw new Newtonsoft.Json.JsonSerializationException($"Unknown type '{typeName}'");
        }
    }
}
