/*
 * Obsolete class attribute, single and inherited, holding an optional service type that is null
 * when none is given.
 */
using System;

namespace Platform.DependencyInjection;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
[Obsolete("Use Transient, Scoped or Singleton attribute ")]
public class ServiceRegistrationAttribute : Attribute
{
    public ServiceRegistrationAttribute(Type? type = null) => ServiceType = type;

    public Type? ServiceType { get; private set; }
}
