using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Authorization
{
    /// <summary>
    /// Context that has authorization attached.
    /// </summary>
    public interface IDbContextWithAuthorization
    {
        /// <summary>
        /// If true, indicates to ignore authorization as it has been confirmed outside.
        /// </summary>
        bool IgnoreAuthorization { get; set; }

        /// <summary>
        /// Checks to see if this context can be saved with the current changes.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        Task<bool> AreChangesAllowedAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
