namespace Platform.Mail.Options
{
    using DependencyInjection;
    using MailKit.Security;

    /// <summary>
    /// One SMTP server profile: where to connect, how to sign in, the sender and the default
    /// destinations ("address Name"). The "EMail" section itself is the default profile.
    /// </summary>
    [OptionsRegistration("EMail")]
    public class EMailSettings
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public SecureSocketOptions Security { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }
        public string[] Destinations { get; set; }
    }
}
