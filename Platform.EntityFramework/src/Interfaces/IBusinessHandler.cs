/*
 * Declares a save wrapper receiving the context and a callback shaped like
 * DbContext.SaveChangesAsync(bool, CancellationToken), with the flag passed separately.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interfaces;

public interface IBusinessHandler<TContext> where TContext : DbContext {
    Task<int> SaveAsync(TContext context, Func<bool, CancellationToken, Task<int>> saveCallback, bool acceptAllChangesOnSuccess, CancellationToken cancellationToken);
}
