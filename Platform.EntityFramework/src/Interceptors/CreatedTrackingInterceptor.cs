/*
 * Before a save, sets DateCreated to StartDateTime on each added entity that implements
 * IEntityWithDateCreated. Nested saves are skipped. The result reports whether any entity was
 * actually changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Platform.EntityFramework.Interceptors
{
	internal class CreatedTrackingInterceptor<TContext> : SaveChangesInterceptorBase<TContext> where TContext : DbContext
	{
		protected override bool OnSavingChanges(bool nested)
		{
			if (nested)
			{
				return false;
			}
			bool changed = false;
			foreach (var entry in DataContext.ChangeTracker.Entries().Where(e => e.State == EntityState.Added))
			{
				// Only differing values are written, so changed stays false when every date
				// already matches.
				if ((entry.Entity is IEntityWithDateCreated entity) && (entity.DateCreated != StartDateTime))
				{
					entity.DateCreated = StartDateTime;
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// The async path runs the same synchronous work and wraps the result in a completed task.
		/// </summary>
		protected override Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken) => Task.FromResult(OnSavingChanges(nested));
	}
}
