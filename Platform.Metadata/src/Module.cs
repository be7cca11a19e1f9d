using Platform.DependencyInjection;

namespace Platform.Metadata;

/// <summary>
/// Registration code is generated from this attribute, and no hosted services are added.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
