/*
 * Adds polymorphic JSON support driven by an ITypeMapper: for any type the mapper has a map for,
 * every mapped derived type is declared with its mapped name as the "$type" discriminator. The
 * resolver overload registers this as a modifier, so it runs on each JsonTypeInfo that resolver
 * builds.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Platform.Models;
using Platform.Services;

namespace Platform.Json
{
	public static class DefaultJsonTypeInfoResolverExtensions
	{
		public static JsonTypeInfo AddTypeMapper(this JsonTypeInfo typeInfo, ITypeMapper mapper)
		{
			if (mapper.TryGetMap(typeInfo.Type, out var map))
			{
				// When reading, a discriminator that is not recognised falls back to the base
				// type; when writing, a runtime type that is missing from the map throws.
				typeInfo.PolymorphismOptions = new()
				{
					TypeDiscriminatorPropertyName = "$type",
					IgnoreUnrecognizedTypeDiscriminators = true,
					UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
				};

				foreach (var info in map.InfoByType)
				{
					typeInfo.PolymorphismOptions.DerivedTypes.Add(new(info.Key, info.Value));
				}
			}

			return typeInfo;
		}

		public static DefaultJsonTypeInfoResolver AddTypeMapper(this DefaultJsonTypeInfoResolver resolver, ITypeMapper mapper)
		{
			resolver.Modifiers.Add(typeInfo => {
				AddTypeMapper(typeInfo, mapper);
			});

			return resolver;
		}
	}
}
