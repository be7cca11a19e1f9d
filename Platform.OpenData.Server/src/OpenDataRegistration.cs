/*
 * Finds every concrete class in the assembly that implements IEdmModelService, creates each
 * through its parameterless constructor, and registers it as a singleton. It also appends each
 * instance to a list stored in the context's properties, so repeated calls add to one shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Metadata.Edm;

namespace Platform.OpenData.Server
{
    public static class OpenDataRegistration
    {
        public static IServiceCollection AddEdmModelFactories(this IServiceCollection services, IConfigureServicesContext context, Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => typeof(IEdmModelService).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract && t.IsClass).ToArray();

            // Only the first call creates the list; later calls reuse and extend it.
            if (!context.Properties.TryGetValue("EdmModelFactories", out var value))
            {
                context.Properties["EdmModelFactories"] = value = new List<IEdmModelService>();
            }

            var providerRegistrations = (List<IEdmModelService>)value;

            foreach (var type in types)
            {
                var registration = Activator.CreateInstance(type) as IEdmModelService;

                if (registration == null)
                {
                    throw new ApplicationException($"Unable to create instance of type {type}. Make sure it has a public constructor without parameters");
                }

                // The instance is typed as IEdmModelService, so it is registered under that
                // interface.
                services.AddSingleton(registration);

                providerRegistrations.Add(registration);
            }

            return services;
        }
    }
}
