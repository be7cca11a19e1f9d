/*
 * Sets the lifetime used when a class is registered by reflection; the constructor defaults to
 * Singleton, as does the registration code when the attribute is absent.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Platform.Modules.Implementation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class ServiceLifetimeAttribute : Attribute
{
    public ServiceLifetimeAttribute(ServiceLifetime serviceLifetime = ServiceLifetime.Singleton)
    {
        ServiceLifetime = serviceLifetime;
    }

    public ServiceLifetime ServiceLifetime { get; private set; }
}
