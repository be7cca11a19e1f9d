/*
 * Declares an async hook receiving the typed DbContext, a caller-supplied timestamp and a
 * cancellation token.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interfaces;

public interface IBusinessDataChangedNotification<TContext> where TContext : DbContext {
    Task OnDataChangedAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
}
