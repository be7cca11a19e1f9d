using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.DbUpdateNotification
{
    /// <summary>
    /// Used to notify that data has changed.
    /// </summary>
    public interface IDbUpdateDataChangedHandler<TContext>
        where TContext : DbContext
    {
        /// <summary>
        /// Called when data has changed.
        /// </summary>
        /// <param name="context">The context containing the changes.</param>
        /// <param name="now">The time the changes were made.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A task that can be awaited to know when it is finished.</returns>
        Task OnDataChangedAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
    }
}
