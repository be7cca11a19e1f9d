/*
 * Turns an OptionsRegistration attribute into a Configure call that binds the class to a
 * configuration section. Schedule keeps the class name and the attribute's section argument.
 * Render emits the statement, which expects variables named services and configuration in the code
 * it is placed into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;

namespace Platform.DependencyInjection.SourceGenerators.Generators
{
    internal class RegistrationGeneratorOptions
        : RegistrationGeneratorBase
    {
        private const string OptionsRegistrationAttributeName = "Platform.DependencyInjection.OptionsRegistrationAttribute";

        public override void Schedule(List<RegistrationGenerator.ServiceDetails> services, INamedTypeSymbol nodeSymbol)
        {
            var attributeData = nodeSymbol.GetAllAttributes(OptionsRegistrationAttributeName)
                .FirstOrDefault();
            if (attributeData is null)
                return;
            
            var details = new Details()
            {
                InstanceType = nodeSymbol.ToFullName(),
                Section = attributeData.GetAttributeValue<string>("section"),
            };

            services.Add(new RegistrationGenerator.ServiceDetails(OptionsRegistrationAttributeName, details));
        }

        public override bool ShouldRender(RegistrationGenerator.ServiceDetails service)
        {
            // Schedule keys its entries by this attribute name, so those are the entries that pass
            // here.
            return service.AttributeName.IsMatch(
                OptionsRegistrationAttributeName
            );
        }

        public override FormattableString Render(RegistrationGenerator.ServiceDetails service)
        {
            var details = service.OptionRegistration;
            // For section "Mail" on class MailOptions, this renders
            // services.Configure<MailOptions>(configuration.GetPath("Mail")); with the class's
            // full name.
            return $$"""
                services.Configure<{{details.InstanceType}}>(configuration.GetPath("{{details.Section}}"));
                """;
        }

        public record struct Details
        {
            public string InstanceType;
            public string Section;
        }
    }
}
