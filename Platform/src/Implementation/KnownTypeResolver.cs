/*
 * Builds a two-way lookup between names and types. It is filled either by scanning every loaded
 * assembly for the marker attribute or from an explicit list of pairs. Both factories fill two
 * dictionaries from the same pairs, so the two directions stay consistent. Lookups return null
 * instead of throwing when an entry is absent.
 */
namespace Platform.Implementation
{
    using Platform.Abstract;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class KnownTypeAttribute : Attribute
    {
        public KnownTypeAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    public class KnownTypeResolver : IKnownTypeResolver
    {
        public static KnownTypeResolver FromAttributes()
        {
            var types = new List<(string name, Type type)>();

            // Only assemblies already loaded when this runs are scanned; types from assemblies
            // loaded later are not registered.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in assembly.GetTypes())
                {
                    var attribute = type.GetCustomAttribute<KnownTypeAttribute>();
                    if (attribute != null)
                    {
                        var name = attribute.Name;
                        // An attribute with a null or empty name registers the type under its
                        // simple class name; for example, a class Order registers as "Order".
                        if (string.IsNullOrEmpty(name))
                            name = type.Name;

                        types.Add((name, type));
                    }
                }
            }

            // A repeated name or a repeated type among the collected pairs makes ToDictionary
            // throw ArgumentException, so each must appear once.
            return new KnownTypeResolver()
            {
                NameToTypes = types.ToDictionary(t => t.name, t => t.type),
                TypeToNames = types.ToDictionary(t => t.type, t => t.name)
            };
        }

        public static KnownTypeResolver FromList((string name, Type type)[] types)
        {
            return new KnownTypeResolver()
            {
                NameToTypes = types.ToDictionary(t => t.name, t => t.type),
                TypeToNames = types.ToDictionary(t => t.type, t => t.name)
            };
        }

        private Dictionary<Type, string> TypeToNames = new Dictionary<Type, string>();
        public string TypeToName(Type type)
        {
            if (!TypeToNames.TryGetValue(type, out var name))
                return null;

            return name;
        }

        private Dictionary<string, Type> NameToTypes = new Dictionary<string, Type>();
        public Type NameToType(string name)
        {
            if (!NameToTypes.TryGetValue(name, out var type))
                return null;

            return type;
        }
    }
}
