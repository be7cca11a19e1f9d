using Platform.DependencyInjection;

namespace Platform.Hosting.Web;

[GenerateRegistrations(false)]
public static partial class Module
{
}
