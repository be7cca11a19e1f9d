using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.EntityFramework.ExceptionProcessing;
using Platform.EntityFramework.SavePipeline;

namespace Platform.EntityFramework.BusinessLogic
{
    /// <summary>
    /// Detects changes caused by <see cref="IBusinessLogic{TContext}"/> and repeat.
    /// </summary>
    /// <typeparam name="TContext">The type of context.</typeparam>
    [Singleton]
    public class DbContextSavePipelineBusinessLogicStep<TContext> : IDbContextSavePipeline
        where TContext : DbContext
    {
        /// <summary>
        /// The business logic that could detect changes.
        /// </summary>
        private readonly IEnumerable<IBusinessLogic<TContext>> BusinessLogics;

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="businessLogics">A collection of business logics.</param>
        public DbContextSavePipelineBusinessLogicStep(IEnumerable<IBusinessLogic<TContext>> businessLogics)
        {
            BusinessLogics = businessLogics;
        }

        /// <inheritdoc cref="IDbContextSavePipeline.SaveChangesAsync"/>
        public async Task<Int32> SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> pipeline, CancellationToken cancellationToken)
        {
            // Apply all business logic.
            try
            {
                // Check to see if there are any changes.
                if (context.ChangeTracker.HasChanges())
                {
                    // Counts passes over all business logics, not individual rule calls.
                    var count = 0;
                    // Starts true so at least one full pass runs.
                    var changed = true;

                    // Keep track of updates.
                    while (changed)
                    {
                        // Check to make sure this isn't an infinite loop.
                        if (++count > 1000)
                        {
                            throw new DbUpdateBusinessLogicException("Infinite Loop Detected");
                        }

                        // A pass that finishes with every rule returning false ends the loop; one
                        // true result from any rule forces another full pass, so rules must return
                        // false once they have nothing left to do.
                        changed = false;

                        // Loop over each business logic.
                        foreach (var businessLogic in BusinessLogics)
                        {
                            // Run the business logic, and assume something changed if it returns true.
                            if (await businessLogic.RunAsync((TContext)context, now, cancellationToken))
                            {
                                changed = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                throw new DbUpdateBusinessLogicException("Pre-Save BussinessLogic failed", e);
            }

            // Passes to the next pipeline step with this one removed; First throws if no step
            // follows, so this step must never be last.
            return await pipeline.First().SaveChangesAsync(context, now, pipeline.Skip(1), cancellationToken);
        }
    }
}
