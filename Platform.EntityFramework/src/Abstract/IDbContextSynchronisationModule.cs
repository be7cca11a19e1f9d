/*
 * Adds setup and refresh members to the sync exchange; Initialize takes the DbContext, a save
 * delegate and an optional local origin.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract;

public interface IDbContextSynchronisationModule: IDbContextSynchronisation {
    void UpdateSyncInformation();

    /// <summary>
    /// The save delegate has the same shape as DbContext.SaveChangesAsync(bool, CancellationToken).
    /// </summary>
    void Initialize(DbContext context, Func<bool, CancellationToken, Task<int>> saveMethodAsync, string localOrigin = null);
}
