/*
 * Passes every concrete type in the assembly that is assignable to mapType to TypeMapper.Add,
 * named by format, where {0} is the short name and {1} the full name; interfaces count as abstract
 * and are skipped.
 */
using System;
using System.Reflection;
using Platform.DependencyInjection;

namespace Platform.Services
{
	public static class TypeMapperExtensions
	{
		public static void AddTypeMaps(this Assembly assembly, Type mapType, string format = null)
		{
			if (format == null)
				format = "{0}";

			foreach (var type in assembly.GetTypes())
			{
				if (type.IsAbstract)
					continue;

				if (!mapType.IsAssignableFrom(type))
					continue;

				TypeMapper.Add(mapType, type, String.Format(format, type.Name, type.FullName));
			}
		}
	}
}
