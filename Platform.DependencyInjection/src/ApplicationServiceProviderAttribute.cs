/*
 * Marker attribute allowed only on properties; it holds no data.
 */
namespace Platform.DependencyInjection;

[System.AttributeUsage(AttributeTargets.Property)]
public class ApplicationServiceProviderAttribute : Attribute
{
    public ApplicationServiceProviderAttribute()
    {
    }
}
