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
	/// Fires data changing notification to registered handlers 
	/// </summary>
	/// <typeparam name="TContext">DbContext that serves notification</typeparam>
	[Singleton]
	public class DbContextSavePipelineChangingNotificationStep<TContext> : IDbContextSavePipeline
		where TContext : DbContext
	{
		private readonly IEnumerable<IDbUpdateDataChangingHandler<TContext>> Handlers;

		public DbContextSavePipelineChangingNotificationStep(IEnumerable<IDbUpdateDataChangingHandler<TContext>> handlers)
		{
			Handlers = handlers;
		}

		/// <summary>
		/// Handlers run before the rest of the pipeline, so a failure here stops the save from
		/// happening.
		/// </summary>
		public async Task<int> SaveChangesAsync(DbContext context, DateTimeOffset now, IEnumerable<IDbContextSavePipeline> pipeline, CancellationToken cancellationToken)
		{
			// Notify all registered handlers
			try
			{
				// Skips notification when nothing is tracked as changed or no handler list was
				// supplied.
				if (context.ChangeTracker.HasChanges() && Handlers != null)
				{
					foreach (var handler in Handlers)
					{
						await handler.OnDataChangingAsync((TContext)context, now, cancellationToken);
					}
				}
			}
			catch (Exception e) when (!(e is OperationCanceledException))
			{
				// Cancellation is rethrown unchanged so callers can tell it apart from a handler
				// failure.
				throw new DbUpdateDataChangingNotificationException("Data changing notification failed", e);
			}

			// next pipe in chain
			var result = await pipeline.First()
					.SaveChangesAsync(context, now, pipeline.Skip(1), cancellationToken);

			// result from chain - result is number of processed records from chain
			return result;
		}
	}
}
