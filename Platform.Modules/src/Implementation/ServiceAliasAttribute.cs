/*
 * Marks a class with extra service types that forward to its primary registration, one per
 * attribute.
 */
using System;

namespace Platform.Modules.Implementation;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class ServiceAliasAttribute : Attribute
{
    public ServiceAliasAttribute(Type type)
    {
        ServiceType = type;
    }

    public Type ServiceType { get; private set; }
}
