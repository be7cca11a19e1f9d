using Platform.DependencyInjection;
using Platform.Logging.FileLogger;

namespace Platform.Logging.Remote.Options
{
    /// <summary>
    /// Represents the remote logging options
    /// </summary>
    [OptionsRegistration("Logging:Remote")]
    public class RemoteLoggerOptions : PlatformFileLoggerOptions
    {
        #region Properties

        /// <summary>
        /// Gets or sets the request path
        /// </summary>
        public string Url { get; set; } = "/api/logging";

        /// <summary>
        /// Determines whether this logging required authentication
        /// </summary>
        public bool RequireAuthentication { get; set; }

        #endregion
    }
}
