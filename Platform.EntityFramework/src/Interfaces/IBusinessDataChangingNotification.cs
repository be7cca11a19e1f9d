/*
 * Declares an async hook with the same parameters as the changed notification: typed context,
 * timestamp and token.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interfaces;

public interface IBusinessDataChangingNotification<TContext> where TContext : DbContext {
    Task OnDataChangingAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
}
