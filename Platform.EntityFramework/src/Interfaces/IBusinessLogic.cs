/*
 * Declares an async step run against the typed context at a caller-supplied time, reporting a
 * boolean result.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interfaces;

public interface IBusinessLogic<TContext> where TContext : DbContext {
    Task<bool> RunAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken);
}
