using Platform.DependencyInjection;

namespace Platform.Sms;

/// <summary>
/// SMS module: the generated ConfigureServices binds ClickatellSettings to the "Clickatell" section
/// and registers ClickatellService as ISmsService.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
