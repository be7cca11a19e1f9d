using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.EntityFramework.ExceptionProcessing;
using Platform.EntityFramework.SavePipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.DbUpdateNotification
{
	/// <summary>
	/// Fires data changed notification to registered handlers 
	/// </summary>
	/// <typeparam name="TContext">DbContext that serves notification</typeparam>
	[Singleton]
	public class DbContextSavePipelineChangedNotificationStep<TContext> : IDbContextSavePipeline
		where TContext : DbContext
	{
		private readonly IEnumerable<IDbUpdateDataChangedHandler<TContext>> Handlers;

		public DbContextSavePipelineChangedNotificationStep(IEnumerable<IDbUpdateDataChangedHandler<TContext>> handlers)
		{
			Handlers = handlers;
		}

		/// <summary>
		/// Runs the rest of the pipeline first, so handlers see the context after the save has been
		/// made.
		/// </summary>
		public async Task<int> SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> pipeline, CancellationToken cancellationToken)
		{
			// next pipe in chain
			var result = await pipeline.First()
					.SaveChangesAsync(context, now, pipeline.Skip(1), cancellationToken);

			// Only handler failures are wrapped here; errors from the save itself pass through
			// unwrapped.
			try
			{
				// Notify all registered handlers
				if (context.ChangeTracker.HasChanges() && Handlers != null)
				{
					// Handlers run one at a time in registration order, each awaited before the
					// next starts.
					foreach (var handler in Handlers)
					{
						await handler.OnDataChangedAsync((TContext)context, now, cancellationToken);
					}
				}

				// result from chain - result is number of processed records from chain
				return result;
			}
			catch (Exception e) when (!(e is OperationCanceledException))
			{
				// Cancellation is rethrown as is; any other handler error becomes a notification
				// exception even though the data is already stored.
				throw new DbUpdateDataChangedNotificationException("Data changed notification failed", e);
			}
		}
	}
}
