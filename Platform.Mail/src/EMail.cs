namespace Platform.Mail
{
    using Microsoft.Extensions.DependencyInjection;
    using MimeKit;

    /// <summary>
    /// E-mail constants.
    /// </summary>
    public class EMail
    {
        /// <summary>
        /// The to all constant.
        /// </summary>
        public const string ToAll = null;

        /// <summary>
        /// The no HTML constant.
        /// </summary>
        public const string NoHtml = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="EMail"/> class.
        /// </summary>
        public EMail()
        {
        }

    }
}
