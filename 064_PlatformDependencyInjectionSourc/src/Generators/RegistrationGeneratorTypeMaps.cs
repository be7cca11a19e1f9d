using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

/// <summary>
/// Collects one type-map registration per class marked with a type-map attribute and renders each
/// as a TypeMapper.Add line.
/// </summary>
internal class RegistrationGeneratorTypeMaps : RegistrationGeneratorBase
{
    private const string TypeMapAttributeName = "Platform.DependencyInjection.TypeMapAttribute";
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

        var attributeSyntax = firstAttribute.GetSyntax();

        if (attributeSyntax == null)
            return;

        // Base type comes from the generic argument first, then the baseClass argument, then the
        // most distant ancestor carrying the non-generic attribute; when none gives a type,
        // nothing is registered.
        string? baseClass = attributeSyntax.GetAttributeGenericTypeArgument(0) ??
                            firstAttribute.GetAttributeValue<INamedTypeSymbol?>("baseClass", nameFilter: 1)?.ToString() ??
                            nodeSymbol.GetBaseTypesWithAttributes(TypeMapAttributeName).LastOrDefault()?.ToString();
        if (baseClass == null)
            return;

        var details = new Details
        {
            InheritedType = nodeSymbol.ToString(),
            BaseClassType = baseClass,
            Name          = firstAttribute.GetAttributeValue<string?>("name", nameFilter: 0),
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

        // Name may be null, so it is passed through Stringify rather than quoted directly.
        return $"TypeMapper.Add<{details.InheritedType}, {details.BaseClassType}>({details.Name.Stringify()});";
    }
}
