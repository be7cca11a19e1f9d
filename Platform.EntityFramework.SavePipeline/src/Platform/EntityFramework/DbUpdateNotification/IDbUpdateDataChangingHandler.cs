using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.DbUpdateNotification
{
    /// <summary>
    /// Used to notify that data is going to change.
    /// </summary>
    public interface IDbUpdateDataChangingHandler<TContext>
        where TContext : DbContext
    {
        /// <summary>
        /// Called when the data is going to change, can throw an exception to prevent change, cancelling the process, this is for caches.
        /// </summary>
        /// <param name="context">The context containing the changes.</param>
        /// <param name="now">The time of the change.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A task that can be awaited to know when it is finished.</returns>
        Task OnDataChangingAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
    }
}
