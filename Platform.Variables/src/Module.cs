using Platform.DependencyInjection;

namespace Platform.Variables
{
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
