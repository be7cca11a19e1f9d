/*
 * Extends System.Text.Json's default metadata so every base class known to the type mapper becomes
 * polymorphic, with a "$type" discriminator and one derived type per map entry whose Name is the
 * discriminator value; other types pass through unchanged.
 */
using System.Text.Json.Serialization.Metadata;

namespace Platform.DependencyInjection;

public class TypeMapperJsonTypeInfoResolver : DefaultJsonTypeInfoResolver
{
    readonly ITypeMapper TypeResolver;
    readonly List<IGrouping<Type, TypeMapInfo>> BaseClasses;

    public TypeMapperJsonTypeInfoResolver(ITypeMapper typeResolver)
    {
        TypeResolver = typeResolver;
        // Grouped once here, so map entries the mapper reports later are not seen.
        BaseClasses = TypeResolver.GetTypeMapInfo().GroupBy(map => map.BaseClass).ToList();
    }

    public override JsonTypeInfo GetTypeInfo(Type type, System.Text.Json.JsonSerializerOptions options)
    {
        JsonTypeInfo jsonTypeInfo = base.GetTypeInfo(type, options);

        IGrouping<Type, TypeMapInfo>? baseClass = BaseClasses.FirstOrDefault(c => c.Key == jsonTypeInfo.Type);

        if (baseClass is not null)
        {
            // On read, an unknown discriminator falls back to the base type; writing a derived
            // type that is not listed throws.
            jsonTypeInfo.PolymorphismOptions = new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = "$type",
                IgnoreUnrecognizedTypeDiscriminators = true,
                UnknownDerivedTypeHandling = System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
            };

            foreach (var map in baseClass)
            {
                jsonTypeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(map.Type, map.Name));
            }
        }

        return jsonTypeInfo;
    }
}
