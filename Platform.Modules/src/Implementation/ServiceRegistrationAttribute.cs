/*
 * Marks a concrete class for AddAllServices, optionally naming the service type it is registered
 * under.
 */
using System;

namespace Platform.Modules.Implementation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public class ServiceRegistrationAttribute : Attribute
{
    public ServiceRegistrationAttribute(Type type = null)
    {
        ServiceType = type;
    }

    public Type ServiceType { get; private set; }
}
