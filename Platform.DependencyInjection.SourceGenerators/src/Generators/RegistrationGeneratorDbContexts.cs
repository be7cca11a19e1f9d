/*
 * Turns each distinct DbContextRegistration attribute on a class, plain or generic, into one
 * generated registration line. Schedule copies the transient flag, the optional name and the
 * optional first generic type argument into Details and adds them to the shared services list.
 * Render later receives each detail that ShouldRender accepts. It emits a call whose lambda
 * resolves a configurer from the service provider, casts it to IPlatformDbContextConfigure and
 * passes it the options builder and name.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

internal class RegistrationGeneratorDbContexts : RegistrationGeneratorBase
{
    private const string DbContextRegistrationAttributeName = "Platform.DependencyInjection.DbContextRegistrationAttribute";
    private const string DbContextRegistrationOfTAttributeName = "Platform.DependencyInjection.DbContextRegistrationAttribute`1";

    public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
    {
        // IDbContextFactory register annotations
        foreach (var dbRegistration in nodeSymbol.GetAllAttributes( DbContextRegistrationAttributeName, DbContextRegistrationOfTAttributeName ).Distinct())
        {
            var dbRegistrationDetails = new Details
            {
                InstanceType = nodeSymbol.ToFullName(),
                Transient = dbRegistration.GetAttributeValue<bool>( "transient", 0, true ),
                ServiceName = dbRegistration.GetAttributeValue<string?>( "name", 1 ),
                DbContextFactoryType = dbRegistration.GetAttributeGenericTypeArgument( 0 )?.ToFullName(),
            };
            // Both the plain and the generic attribute are tagged with the non-generic name, so
            // ShouldRender needs only that one name.
            services.Add( new( DbContextRegistrationAttributeName, dbRegistrationDetails ) );
        }
    }

    public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
        => service.AttributeName.IsMatch( DbContextRegistrationAttributeName );

    public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
    {
        var details = service.DbContextRegistration;
        // Without a generic argument the configurer type falls back to IPlatformDbContextConfigure
        // of the context itself, e.g. InstanceType A.Ctx gives IPlatformDbContextConfigure<A.Ctx>.
        var contextFactoryType = details.DbContextFactoryType is null
                                     ? $"global::Platform.EntityFramework.IPlatformDbContextConfigure<{details.InstanceType}>"
                                     : details.DbContextFactoryType;

        // The name becomes a C# literal in the output: an absent name gives null, and Main gives
        // "Main" with quotes.
        var name = details.ServiceName is null
                       ? "null"
                       : $"\"{details.ServiceName}\"";
        // Transient registrations go through a context factory; otherwise the context is
        // registered directly.
        if (details.Transient)
        {
            return $"services.AddDbContextFactory<{details.InstanceType}>((s,b) => ((global::Platform.EntityFramework.IPlatformDbContextConfigure)s.GetRequiredService<{contextFactoryType}>()).Configure(b, {name}));";
        }

        return $"services.AddDbContext<{details.InstanceType}>((s,b) => ((global::Platform.EntityFramework.IPlatformDbContextConfigure)s.GetRequiredService<{contextFactoryType}>()).Configure(b, {name}));";
    }

    /// <summary>
    /// Details of <c>DbContextRegistration</c> attribute.
    /// </summary>
    public record struct Details
    {
        /// <summary>true for transient registration.</summary>
        public bool Transient;

        /// <summary>Type of the object to register.</summary>
        public string InstanceType;

        /// <summary>Optional name of registration string.</summary>
        public string? ServiceName;

        /// <summary>Type of the dbContext factory implementation.</summary>
        public string? DbContextFactoryType;
    }
}
