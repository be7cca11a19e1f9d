/*
 * Obsolete class attribute, single and inherited, holding a service lifetime that defaults to
 * singleton and is fixed once constructed.
 */
using System;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.DependencyInjection;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
[Obsolete("Use Transient, Scoped or Singleton attribute ")]
public class ServiceLifetimeAttribute : Attribute
{
    public ServiceLifetimeAttribute(
        ServiceLifetime serviceLifetime = ServiceLifetime.Singleton)
    {
        ServiceLifetime = serviceLifetime;
    }

    public ServiceLifetime ServiceLifetime { get; private set; }
}
