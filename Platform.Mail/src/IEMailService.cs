namespace Platform.Mail
{
    using System.Threading;
    using System.Threading.Tasks;
    using MimeKit;

    /// <summary>
    /// An e-mail service interface.
    /// </summary>
    public interface IEMailService
    {
        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="message">The message.</param>
        /// <param name="html">The html.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        Task SendAsync(string server, string[] destinations, string subject, string message, string html, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        Task SendAsync(string server, string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        Task SendAsync(string server, MimeMessage message, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="message">The message.</param>
        /// <param name="html">The html.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        Task SendAsync(string server, string subject, string message, string html, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        Task SendAsync(string server, string subject, MimeEntity body, CancellationToken cancellationToken);

        #region defaults

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="text">The text.</param>
        /// <param name="html">The html.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string[] destinations, string subject, string text, string html, CancellationToken cancellationToken) => SendAsync(null, destinations, subject, text, html, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string[] destinations, string subject, MimeEntity body, CancellationToken cancellationToken) => SendAsync(null, destinations, subject, body, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="server">Server profile to use for sending the message. Defaults to first listed.</param>
        /// <param name="destinations">The destinations.</param>
        /// <param name="subject">The subject.</param>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string server, string[] destinations, string subject, string message, CancellationToken cancellationToken) => SendAsync(server, destinations, subject, message, null, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="message">The message.</param>
        /// <param name="html">The html.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string subject, string message, string html, CancellationToken cancellationToken) => SendAsync((string)null, subject, message, html, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string subject, string message, CancellationToken cancellationToken) => SendAsync((string)null, subject, message, null, cancellationToken);

        /// <summary>
        /// Sends an e-mail.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A task that represents the asynchronous send operation.</returns>
        public Task SendAsync(string subject, MimeEntity body, CancellationToken cancellationToken) => SendAsync((string)null, subject, body, cancellationToken);

        #endregion
    }
}
