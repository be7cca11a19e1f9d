using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.SavePipeline
{
    /// <summary>
    /// Allows for the creation of a save method and chain.
    /// </summary>
    public interface IDbContextSavePipeline
    {
        /// <summary>
        /// Saves the given <paramref name="context"/> using the <see cref="IDbContextSavePipeline"/> in <paramref name="chain"/>, if empty or null, runs <see cref="DbContext.SaveChangesAsync(CancellationToken)"/> at the end of pipeline.
        /// </summary>
        /// <param name="context">The <see cref="DbContext"/> to save.</param>
        /// <param name="now">The time the database is being saved at.</param>
        /// <param name="chain">The remaining <see cref="IDbContextSavePipeline"/> instances to execute.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>Returns a task that returns the number of records changed.</returns>
        Task<Int32> SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> chain, CancellationToken cancellationToken);
    }
}
