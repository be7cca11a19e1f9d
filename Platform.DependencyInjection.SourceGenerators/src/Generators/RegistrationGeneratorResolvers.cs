/*
 * Turns a ResolveAttribute<T> on a class into a call that adds the pair of T and the class to
 * ServiceResolver. Schedule records both type names under the attribute's name, ShouldRender picks
 * entries by that name, and Render writes the single statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
    internal class RegistrationGeneratorResolvers
        : RegistrationGeneratorBase
    {
        private const string ResolveOfTAttributeName = "Platform.DependencyInjection.ResolveAttribute`1";

        public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
        {
            var attributeData = nodeSymbol.GetAllAttributes(ResolveOfTAttributeName)
                .FirstOrDefault();
            if (attributeData is null)
                return;
            
            var details = new Details()
            {
                InstanceType = nodeSymbol.ToFullName(),
                ServiceType = attributeData.GetAttributeGenericTypeArgument(0)!.ToFullName(),
            };

            services.Add(new RegistrationGenerator.ServiceDetails(ResolveOfTAttributeName, details));
        }

        public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
        {
            return service.AttributeName.IsMatch(
                ResolveOfTAttributeName
            );
        }

        public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
        {
            var details = service.ResolverRegistration;
            // For [Resolve<IClock>] on SystemClock, this renders ServiceResolver.Add<IClock,
            // SystemClock>() with full names.
            return $"global::Platform.DependencyInjection.Services.ServiceResolver.Add<{details.ServiceType}, {details.InstanceType}>();";
        }

        public record struct Details
        {
            public string InstanceType;
            public string ServiceType;
        }
    }
}
