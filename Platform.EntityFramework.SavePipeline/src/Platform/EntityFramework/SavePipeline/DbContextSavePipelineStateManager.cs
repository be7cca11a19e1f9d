/*
 * Replaces EF Core's state manager so that saving runs through a chain of pipeline steps and ends
 * in the normal save. The injected steps are copied and this manager is appended last.
 * SaveChangesAsync starts the first step with a fresh timestamp and the remaining steps. The final
 * step checks authorization and then saves without accepting changes, so changes are accepted only
 * after the whole chain returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Platform.EntityFramework.Authorization;
using Platform.Services;

namespace Platform.EntityFramework.SavePipeline
{
    public class DbContextSavePipelineStateManager : StateManager, IDbContextSavePipeline {

        private readonly ITimestampService ClockService;
        private readonly List<IDbContextSavePipeline> Pipeline;

        public DbContextSavePipelineStateManager(StateManagerDependencies dependencies, IEnumerable<IDbContextSavePipeline> pipeline, ITimestampService clockService) : base(dependencies)
        {
            ClockService = clockService;

            Pipeline = new List<IDbContextSavePipeline>(pipeline);

            Pipeline.Add(this);
        }
        
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            throw new NotImplementedException("Only async version of SaveChanges is supported");
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            // With no registered steps, Pipeline[0] is this manager itself, so the save goes
            // straight to the final step.
            var result = await Pipeline[0].SaveChangesAsync(Context, ClockService.GetNextTimestamp(), Pipeline.Skip(1), cancellationToken);

            if (acceptAllChangesOnSuccess)
            {
                Context.ChangeTracker.AcceptAllChanges();
            }

            return result;
        }

        async Task<int> IDbContextSavePipeline.SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> pipeline, CancellationToken cancellationToken)
        {
            if (context is IDbContextWithAuthorization cwa) {
                if (!await cwa.AreChangesAllowedAsync(cancellationToken)) {
                    throw new SecurityException("Entity Authorization Failed");
                }
            }

            // Passes false so that acceptance is left to the outer SaveChangesAsync, after every
            // earlier step has finished. The now and pipeline arguments are unused at the end of
            // the chain.
            return await base.SaveChangesAsync(false, cancellationToken);
        }
    }
}
