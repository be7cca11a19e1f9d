/*
 * Declares a step that receives a service provider, a service collection and a configuration root
 * together in one Configure call.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Modules.Abstract
{
    public interface IServiceCollectionConfigurationTask
    {
        void Configure(IServiceProvider provider, IServiceCollection collection, IConfigurationRoot configuration);
    }
}
