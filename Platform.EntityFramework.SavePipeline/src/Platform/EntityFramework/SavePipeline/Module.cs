using Platform.DependencyInjection;

namespace Platform.EntityFramework.SavePipeline
{
    /// <summary>
    /// The save pipeline's registrations (written by the registration generator).
    /// </summary>
    [GenerateRegistrations(false)]
    public partial class Module
    {
    }
}
