/*
 * Records name-to-type mappings in the static TypeMapper and passes the collection through
 * unchanged. The attribute overload maps each concrete class that carries a TypeMap attribute,
 * declared or inherited. It names the class by its own attribute's Format, or by its simple name
 * when that is empty. It pairs the class with the attribute's MapType, or else with the nearest
 * ancestor that declares the attribute itself. The base-class overload maps every concrete
 * assignable type under its simple name.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Platform.DependencyInjection;

public static class TypeMapRegistration
{
	/// <summary>
	/// Adds Type Maps
	/// </summary>

	public static IServiceCollection AddTypeMapsInAssembly(
		this IServiceCollection collection,
		IConfigureServicesContext context,
		Assembly assembly)
	{
		return collection.AddTypeMapsInAssembly(assembly);
	}

	public static IServiceCollection AddTypeMapsInAssembly(this IServiceCollection collection, Type type)
	{
		return collection.AddTypeMapsInAssembly(type.Assembly);
	}

	public static IServiceCollection AddTypeMapsInAssembly(this IServiceCollection collection, Assembly assembly)
	{
		var types = assembly.GetTypes();
		foreach (var type in types)
		{
			if (type.IsAbstract)
				continue;

			var typeMap = type.GetCustomAttribute<TypeMapAttribute>(true);
			if (typeMap is null)
				continue;

			// Only the type's own attribute names it; an inherited one carries the base's name.
			var name = type.GetCustomAttribute<TypeMapAttribute>(false)?.Format;
			if (string.IsNullOrEmpty(name))
			{
				name = type.Name;
			}

			var baseType = typeMap.MapType;
			// Example: with no MapType, class Circle : Shape, where only Shape declares [TypeMap],
			// maps Circle to Shape. Shape itself is skipped unless one of its own ancestors
			// declares the attribute.
			if (baseType == null)
			{
				baseType = GetBaseType(type);
				if (baseType == null)
				{
					continue;
				}
			}

			collection.AddTypeMap(type, name, baseType);
		}

		return collection;
	}

	/// <summary>
	/// Get nearest base type that has TypeMap Attribute.
	/// </summary>
	static Type GetBaseType(Type type)
	{
		if(type.BaseType == null)
		{
			return null;
		}

		var typeMap = type.BaseType.GetCustomAttribute<TypeMapAttribute>(false); // do not check inheritance
		if (typeMap != null)
		{
			return type.BaseType;
		}

		return GetBaseType(type.BaseType);
	}

	public static IServiceCollection AddTypeMapsInAssembly(this IServiceCollection collection, Assembly assembly, Type baseClass)
	{
		var types = assembly.GetTypes();
		foreach (var type in types)
		{
			// IsAbstract also excludes interfaces; baseClass itself is included when it is
			// concrete.
			if (!type.IsAbstract && baseClass.IsAssignableFrom(type))
			{
				// Types that share a simple name overwrite each other in TypeMapper's name table.
				collection.AddTypeMap(type, type.Name, baseClass);
			}
		}
		return collection;
	}

	public static IServiceCollection AddTypeMap<TMapType>(this IServiceCollection collection, string name, Type baseClass)
	{
		return collection.AddTypeMap(typeof(TMapType), name, baseClass);
	}

	public static IServiceCollection AddTypeMap(this IServiceCollection collection, Type type, string name, Type baseClass)
	{
		TypeMapper.Add(name, type, baseClass);
		return collection;
	}
}
