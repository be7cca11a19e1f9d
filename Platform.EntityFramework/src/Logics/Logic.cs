/*
 * Callback signatures that receive the context and a concurrency exception and return a bool. The
 * async form also takes a cancellation token.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Logics
{
	public delegate bool ConcurrencyHandler<TContext>(TContext context, DbUpdateConcurrencyException exception) where TContext : DbContext;
	public delegate Task<bool> AsyncConcurrencyHandler<TContext>(TContext context, DbUpdateConcurrencyException exception, CancellationToken cancellationToken) where TContext : DbContext;
}
