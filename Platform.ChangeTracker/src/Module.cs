using Platform.DependencyInjection;
namespace Platform.ChangeTracker
{
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
