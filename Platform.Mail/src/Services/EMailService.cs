namespace Platform.Mail.Services
{
    using System;
    using System.Collections.Generic;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using DependencyInjection;
    using MailKit.Net.Smtp;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using MimeKit;
    using Options;

    /// <summary>
    /// An email service.
    /// </summary>
    /// <seealso cref="IEMailService" />
    [Singleton(typeof(IEMailService))]
    internal class EMailService : IEMailService
    {
        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>
        /// The options.
        /// </value>
        private readonly IOptionsMonitor<EMailOptions> Options;

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        private readonly IOptionsMonitor<EMailSettings> Settings;

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        private readonly ILogger Logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="EMailService"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="logger">The logger.</param>
        public EMailService(IOptionsMonitor<EMailOptions> options, IOptionsMonitor<EMailSettings> settings, ILogger<EMailService> logger)
        {
            // These are monitors rather than snapshots, and CurrentValue is read on every send, so
            // reloaded configuration takes effect without recreating this singleton.
            Options = options;
            Settings = settings;
            Logger = logger;
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="destinations"></param>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        /// <param name="html"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task SendAsync(string server, string[] destinations, string subject, string text, string html, CancellationToken cancellationToken) => SendAsync(GetSettings(server), destinations, subject, text, html, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string server, string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken) => SendAsync(GetSettings(server), destinations, subject, body, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string server, MimeMessage message, CancellationToken cancellationToken) => SendAsync(GetSettings(server), message, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="subject">The subject.</param>
        /// <param name="text">The message.</param>
        /// <param name="html">The html.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public async Task SendAsync(string server, string subject, string text, string html, CancellationToken cancellationToken)
        {
            // Empty strings count as absent. When both parts are set, BodyBuilder produces a
            // text/HTML alternative body; when neither is set, the body is empty.
            BodyBuilder body = new BodyBuilder();
            if (!string.IsNullOrEmpty(text))
                body.TextBody = text;
            if (!string.IsNullOrEmpty(html))
                body.HtmlBody = html;
            await SendAsync(server, subject, body.ToMessageBody(), cancellationToken);
        }

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public async Task SendAsync(string server, string subject, MimeEntity body, CancellationToken cancellationToken)
        {
            // An empty server name broadcasts. The default profile is used only if it names a
            // Server, and then every named profile is used as well, so one call can send several
            // messages in order. An exception from one send stops the remaining profiles.
            if (string.IsNullOrEmpty(server))
            {
                if (!string.IsNullOrEmpty(Settings.CurrentValue?.Server))
                    await SendAsync(Settings.CurrentValue, null, subject, body, cancellationToken);
                if (Options.CurrentValue != null)
                    foreach (EMailSettings settings in Options.CurrentValue.Values)
                        await SendAsync(settings, null, subject, body, cancellationToken);
            }
            else if (Options.CurrentValue.TryGetValue(server, out EMailSettings settings))
                await SendAsync(settings, null, subject, body, cancellationToken);
            else
                throw new KeyNotFoundException("No server configuration for server " + server);
        }

        /// <summary>
        /// Certificates the callback.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="certificate">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="sslPolicyErrors">The SSL policy errors.</param>
        /// <returns>True if validated.</returns>
        private bool CertificateCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <param name="server">The server profile.</param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException">No server configuration for server  + server</exception>
        private EMailSettings GetSettings(string server)
        {
            // Unlike the broadcast overload, an empty name here selects only the default profile,
            // even if that profile has no Server configured.
            if (string.IsNullOrEmpty(server))
                return Settings.CurrentValue;
            if (Options.CurrentValue.TryGetValue(server, out EMailSettings settings))
                return settings;
            throw new KeyNotFoundException("No server configuration for server " + server);
        }

        /// <summary>
        /// Sends an email.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="destinations"></param>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        /// <param name="html"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task SendAsync(EMailSettings settings, string[] destinations, string subject, string text, string html, CancellationToken cancellationToken)
        {
            BodyBuilder body = new BodyBuilder();
            if (!string.IsNullOrEmpty(text))
                body.TextBody = text;
            if (!string.IsNullOrEmpty(html))
                body.HtmlBody = html;
            await SendAsync(settings, destinations, subject, body.ToMessageBody(), cancellationToken);
        }

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        private async Task SendAsync(EMailSettings settings, string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken)
        {
            MimeMessage message = new MimeMessage();
            // The sender always comes from the profile, even when the caller supplies the
            // recipients.
            message.From.Add(new MailboxAddress(settings.SenderName, settings.SenderAddress));
            message.Subject = subject;
            message.Body = body;

            // Only null falls back to the profile's list. An empty array is kept as it is and adds
            // no recipients.
            if (destinations == null)
                destinations = settings.Destinations;

            foreach (string destination in destinations)
            {
                int fill = destination.IndexOf(' ');
                string address = (fill == -1) ? destination : destination.Substring(0, fill);
                string name = (fill != -1) ? destination[(fill + 1)..].Trim('"', '\'', ' ') : null;
                message.To.Add(new MailboxAddress(name, address));
            }

            // The profile passed here is also the one used to connect, so sender, recipients and
            // server always come from the same profile.
            await SendAsync(settings, message, cancellationToken);
        }

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task SendAsync(EMailSettings settings, MimeMessage message,
            CancellationToken cancellationToken)
        {
            // A new connection is opened for every message. Disposing the client closes it even
            // when connecting, authenticating or sending throws.
            using (var client = new SmtpClient())
            {
                client.LocalDomain = settings.Domain;
                // The server certificate is accepted only when the platform reports no SSL policy
                // errors.
                client.ServerCertificateValidationCallback = CertificateCallback;
                await client.ConnectAsync(settings.Server, settings.Port, settings.Security, cancellationToken);
                // Without a username the message is sent without authenticating.
                if (!string.IsNullOrEmpty(settings.Username))
                {
                    try
                    {
                        await client.AuthenticateAsync(settings.Username, settings.Password, cancellationToken);
                    }
                    catch (Exception)
                    {
                        // The NTLM retry happens only when the server advertises NTLM. Otherwise
                        // the original authentication exception propagates unchanged.
                        if (!client.AuthenticationMechanisms.Contains("NTLM"))
                            throw;

                        // If that didn't work, try NTLM authentication
                        var ntlm = new MailKit.Security.SaslMechanismNtlm(settings.Username, settings.Password);
                        // NTLM is tried with the same username and password. If it also fails,
                        // that exception propagates instead of the first one.
                        await client.AuthenticateAsync(ntlm, cancellationToken);
                    }
                }

                await client.SendAsync(message, cancellationToken);
                // Passing true sends QUIT before closing, so the server ends the session cleanly
                // after accepting the message.
                await client.DisconnectAsync(true, cancellationToken);
            }
        }
    }
}
