using Platform.DependencyInjection;

namespace Platform.Stun
{
    /// <summary>
    /// The generated ConfigureServices binds StunOptions to the "Stun" configuration section so
    /// IOptionsMonitor in StunClient sees the values and any later reloads, and registers StunClient.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
