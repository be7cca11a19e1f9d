/*
 * Contract for one kind of registration: Schedule appends details for a class symbol, and the
 * first generator whose ShouldRender accepts a detail renders its code.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators;

internal abstract class RegistrationGeneratorBase
{
    public abstract void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol);

    public abstract bool ShouldRender(RegistrationGenerator.ServiceDetails service);
    
    public abstract FormattableString Render(RegistrationGenerator.ServiceDetails service);
}
