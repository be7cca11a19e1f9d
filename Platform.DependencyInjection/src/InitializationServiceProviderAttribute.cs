/*
 * Marker attribute allowed only on properties; it holds no data or settings.
 */
namespace Platform.DependencyInjection;

[AttributeUsage(AttributeTargets.Property)]
public class InitializationServiceProviderAttribute : Attribute
{
    public InitializationServiceProviderAttribute()
    {
    }
}
