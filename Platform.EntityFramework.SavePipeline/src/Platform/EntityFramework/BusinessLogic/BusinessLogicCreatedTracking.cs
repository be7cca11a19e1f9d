using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;

namespace Platform.EntityFramework.BusinessLogic
{
    /// <summary>
    /// A business logic that will set the date created.
    /// </summary>
    /// <typeparam name="TContext">The type of context.</typeparam>
    [Singleton(typeof(IBusinessLogic<>))]
    public class BusinessLogicCreatedTracking<TContext> : IBusinessLogic<TContext>
        where TContext : DbContext
    {
        /// <inheritdoc />
        public Task<bool> RunAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken)
        {
            // If this is synchronisation data, then exit without making any changes, as it could revert things to an old state.
            if (context is IDbContextWithSynchronisation { IsInSynchronisationContext: true })
            {
                // False means no change, so the save loop in the pipeline step is not kept running
                // by this rule.
                return Task.FromResult(false);
            }
            
            // Determines if any changes have been made.
            var changed = false;
            
            // Get all the entries.
            foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State is EntityState.Added))
            {
                if (entry.Entity is IEntityWithDateCreated withDateCreated)
                {
                    // Only reports a change when the value actually differs; otherwise the save
                    // pipeline's loop would re-run forever and hit its cap.
                    if (withDateCreated.DateCreated != now)
                    {
                        // Every record being added gets the save time, replacing any value the
                        // caller set.
                        withDateCreated.DateCreated = now;

                        changed = true;
                    }
                }
            }

            return Task.FromResult(changed);
        }
    }
}
