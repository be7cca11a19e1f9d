/*
 * Turns a class marked with a TypeMap attribute into one emitted call that adds the class to the
 * runtime TypeMapper under a base type. Schedule appends the details to the shared service list,
 * tagged with this class's name. ShouldRender recognises that tag, and Render formats the call.
 */
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

internal class RegistrationGeneratorTypeMaps : RegistrationGeneratorBase
{
    private const string TypeMapAttributeName = "Platform.DependencyInjection.TypeMapAttribute";
    /// <summary>
    /// The `1 suffix is the metadata name of the generic attribute, whose type argument names the
    /// base type.
    /// </summary>
    private const string TypeMapOfTAttributeName = "Platform.DependencyInjection.TypeMapAttribute`1";

    public string[] AttributeNames => [TypeMapAttributeName, TypeMapOfTAttributeName];

    public record struct Details : IEquatable<Details>
    {
        public string InheritedType;

        public string BaseClassType;

        public string? Name;
    }

    public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
    {
        var firstAttribute = nodeSymbol.GetAllAttributes(AttributeNames).FirstOrDefault();

        if (firstAttribute == null)
            return;

        // The base type comes from the first source that yields one: the generic attribute's type
        // argument, then the mapType argument, then the last base type returned as carrying the
        // non-generic attribute; if none yields one, nothing is scheduled.
        string? baseClass = firstAttribute.GetAttributeGenericTypeArgument(0)?.ToFullName() ??
                            firstAttribute.GetAttributeValue<INamedTypeSymbol?>("mapType", nameFilter: 1)?.ToFullName() ??
                            nodeSymbol.GetBaseTypesWithAttributes(TypeMapAttributeName).LastOrDefault()?.ToFullName();
        if (baseClass == null)
            return;

        var details = new Details
        {
            InheritedType = nodeSymbol.ToFullName(),
            BaseClassType = baseClass,
            // Only the type's own attribute names it; without one the runtime uses its class name.
            Name          = nodeSymbol.GetAttributes(AttributeNames).FirstOrDefault()?.GetAttributeValue<string?>("format", nameFilter: 0),
        };

        services.Add(new RegistrationGenerator.ServiceDetails(nameof(RegistrationGeneratorTypeMaps), details));
    }

    public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
    {
        return service.AttributeName == nameof(RegistrationGeneratorTypeMaps);
    }

    public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
    {
        var details = service.TypeMapRegistration;

        return $"global::Platform.DependencyInjection.TypeMapper.Add<{details.InheritedType}, {details.BaseClassType}>({details.Name.Stringify()});";
    }
}
