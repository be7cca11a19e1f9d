/*
 * Sends email over SMTP with MailKit, using server settings taken from configuration. The public
 * overloads turn a server name into EMailSettings: an empty name means the default settings, and
 * any other name is looked up in the named EMailOptions dictionary. The chosen settings flow
 * through private overloads that build a text and/or HTML body, wrap it in a MimeMessage with
 * sender and recipients, and open a fresh SMTP connection. Both options monitors are read through
 * CurrentValue on every call, so reloaded configuration applies to the next send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Text;
using Platform.DependencyInjection;

namespace Platform.Mail
{
    [Singleton( typeof( IEMailService ) )]
    public class EMailService : IEMailService
    {
        private readonly ILogger Logger;
        /// <summary>
        /// Named server configurations, looked up by server name on each call.
        /// </summary>
        private readonly IOptionsMonitor<EMailOptions> Options;
        /// <summary>
        /// Default configuration, used when a caller passes no server name.
        /// </summary>
        private readonly IOptionsMonitor<EMailSettings> Settings;

        public EMailService( IOptionsMonitor<EMailOptions> options, IOptionsMonitor<EMailSettings> settings, ILogger<EMailService> logger )
        {
            Options = options;
            Settings = settings;
            Logger = logger;
        }

        public Task SendAsync( string server, string[] destinations, string subject, string text, string html, CancellationToken cancellationToken )
        {
            return SendAsync( GetSettings( server ), destinations, subject, text, html, cancellationToken );
        }

        public Task SendAsync( string server, string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken )
        {
            return SendAsync( GetSettings( server ), destinations, subject, body, cancellationToken );
        }

        public Task SendAsync( string server, MimeMessage message, CancellationToken cancellationToken )
        {
            return SendAsync( GetSettings( server ), message, cancellationToken );
        }

        /// <summary>
        /// An empty text or html argument leaves that part out, so the builder yields a plain text
        /// body, an HTML body, or a multipart/alternative body when both are given.
        /// </summary>
        public async Task SendAsync( string server, string subject, string text, string html, CancellationToken cancellationToken )
        {
            var builder = new BodyBuilder();

            if (string.IsNullOrEmpty( text ) == false)
            {
                builder.TextBody = text;
            }

            if (string.IsNullOrEmpty( html ) == false)
            {
                builder.HtmlBody = html;
            }

            await this.SendAsync( server, subject, builder.ToMessageBody(), cancellationToken );
        }

        public async Task SendAsync( string server, string subject, MimeEntity body, CancellationToken cancellationToken )
        {
            // An empty server name broadcasts the message. The default settings are used only when
            // their Server is set, then every named entry is sent in turn. Sends are awaited one
            // after another, so a failure stops the remaining ones.
            if (string.IsNullOrEmpty( server ))
            {
                if (string.IsNullOrEmpty( Settings.CurrentValue?.Server ) == false)
                {
                    await this.SendAsync( Settings.CurrentValue, null, subject, body, cancellationToken );
                }

                if (Options.CurrentValue != null)
                {
                    foreach (var current in Options.CurrentValue.Values)
                    {
                        await this.SendAsync( current, null, subject, body, cancellationToken );
                    }
                }
            }
            else if (Options.CurrentValue.TryGetValue( server, out EMailSettings result ))
            {
                // Passing null destinations makes the lower overload use this configuration's own
                // Destinations list.
                await this.SendAsync( result, null, subject, body, cancellationToken );
            }
            else
            {
                throw new KeyNotFoundException( "No server configuration for server " + server );
            }
        }

        /// <summary>
        /// Accepts the server certificate only when no SSL policy error is reported; any chain,
        /// name or missing-certificate error rejects the connection.
        /// </summary>
        private bool CertificateCallback( object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors )
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// An empty name returns the default settings, a known key returns its entry, and an
        /// unknown name throws KeyNotFoundException.
        /// </summary>
        private EMailSettings GetSettings( string server )
        {
            if (string.IsNullOrEmpty( server ))
            {
                return Settings.CurrentValue;
            }

            if (Options.CurrentValue.TryGetValue( server, out var settings ))
            {
                return settings;
            }

            throw new KeyNotFoundException( "No server configuration for server " + server );
        }

        private async Task SendAsync( EMailSettings settings, string[] destinations, string subject, string text, string html, CancellationToken cancellationToken )
        {
            var builder = new BodyBuilder();

            if (string.IsNullOrEmpty( text ) == false)
            {
                builder.TextBody = text;
            }

            if (string.IsNullOrEmpty( html ) == false)
            {
                builder.HtmlBody = html;
            }

            await SendAsync( settings, destinations, subject, builder.ToMessageBody(), cancellationToken );
        }

        private async Task SendAsync( EMailSettings settings, string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken )
        {
            MimeMessage message = new MimeMessage();

            message.From.Add( new MailboxAddress( settings.SenderName, settings.SenderAddress ) );

            message.Subject = subject;

            message.Body = body;

            // Null means the caller named no recipients, so the configuration's Destinations list
            // is used instead.
            if (destinations == null)
            {
                destinations = settings.Destinations;
            }

            foreach (var dest in destinations)
            {
                // Each entry is split at its first space: the text before it is the address, and
                // the rest, with quotes, apostrophes and spaces trimmed, is the display name. An
                // entry with no space is used whole as the address with a null name.
                var space = dest.IndexOf( ' ' );

                var addr = ( space == -1 ) ? dest : dest.Substring( 0, space );

                var name = ( space != -1 ) ? dest.Substring( space + 1 ).Trim( '"', '\'', ' ' ) : null;

                message.To.Add( new MailboxAddress( name, addr ) );
            }

            await this.SendAsync( settings, message, cancellationToken );
        }

        /// <summary>
        /// Each message gets its own SMTP connection; the using declaration disposes the client
        /// after disconnecting or when any step throws.
        /// </summary>
        private async Task SendAsync( EMailSettings settings, MimeMessage message, CancellationToken cancellationToken )
        {
            using SmtpClient client = new SmtpClient();

            client.LocalDomain = settings.Domain;

            client.ServerCertificateValidationCallback = this.CertificateCallback;

            await client.ConnectAsync( settings.Server, settings.Port, settings.Security, cancellationToken );

            // Authentication is skipped when no username is configured.
            if (string.IsNullOrEmpty( settings.Username ) == false)
            {
                try
                {
                    await client.AuthenticateAsync( settings.Username, settings.Password, cancellationToken );
                }
                catch (Exception)
                {
                    // If the default authentication fails, the retry uses NTLM only when the
                    // server advertises it; otherwise the original exception is rethrown.
                    if (client.AuthenticationMechanisms.Contains( "NTLM" ) == false)
                    {
                        throw;
                    }

                    await client.AuthenticateAsync( new MailKit.Security.SaslMechanismNtlm( settings.Username, settings.Password ), cancellationToken );
                }
            }

            await client.SendAsync( message, cancellationToken );

            // Passing true sends QUIT so the session ends cleanly before the client is disposed.
            await client.DisconnectAsync( true, cancellationToken );
        }
    }
}
