/*
 * A resolver subclass that applies the same ITypeMapper polymorphism step to every JsonTypeInfo
 * once the default resolver has built it, instead of registering a modifier.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Platform.Services;

namespace Platform.Json
{
	public class TypeMapperJsonTypeInfoResolver : DefaultJsonTypeInfoResolver
	{
		private readonly ITypeMapper TypeMapper;

		public TypeMapperJsonTypeInfoResolver(ITypeMapper typeMapper)
		{
			TypeMapper = typeMapper;
		}

		public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
			=> base.GetTypeInfo(type, options).AddTypeMapper(TypeMapper);
	}
}
