using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Hosting.Wpf
{
    [GenerateRegistrations(false)]
    public static partial class Module { }
}
