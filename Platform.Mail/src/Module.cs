namespace Platform.Mail
{
    using DependencyInjection;

    /// <summary>
    /// A mail module: the generated ConfigureServices binds the "EMail" section as EMailOptions (the
    /// named server profiles) and as EMailSettings (the default profile), and registers
    /// IEMailService.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
