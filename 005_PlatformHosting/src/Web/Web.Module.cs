using Platform.DependencyInjection;

namespace Platform.Hosting.Web;

[GenerateRegistrations(false)]
[Observable]
public static partial class Module
{
}
