using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.BusinessLogic
{
    /// <summary>
    /// Used to automatically create business logic
    /// </summary>
    /// <typeparam name="TContext">The type of context.</typeparam>
    public interface IBusinessLogic<TContext>
        where TContext : DbContext
    {
        /// <summary>
        /// Runs the model synchronisation operations.
        /// </summary>
        /// <returns>Returns true if changes were made.</returns>
        Task<bool> RunAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
    }
}
