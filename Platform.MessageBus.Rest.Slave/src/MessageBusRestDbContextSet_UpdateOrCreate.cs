/*
 * Saves a single entity as an upsert. The item is attached as modified and saved. On a concurrency
 * exception, each failing entry is refreshed from the database and stays modified, or is switched
 * to added when no row exists, and the save is retried. The result returns the entity and whether
 * it ended up inserted.
 */
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContextSet_UpdateOrCreate<TContext, TEntity> : MessageBusSubjectHandler
	where TContext : DbContext
	where TEntity : class
{
	private readonly TContext DataContext;

	public MessageBusRestDbContextSet_UpdateOrCreate(TContext context)
	{
		DataContext = context;
	}

	public async Task<MessageBusDataCreateResult<TEntity>> ExecuteAsync(MessageBusEntityUpdateOrCreate<TEntity> request, CancellationToken cancellationToken)
	{
		if (DataContext is IObjectWithOrigin originSetter)
		{
			originSetter.Origin = Message.MessageHeader.From;
		}

		if (DataContext is IObjectWithTag tagSetter)
		{
			if (request != null)
			{
				tagSetter.Tag = request.Tag;
			}
		}

		var retryCount = 0;

		DataContext.Attach(request.Item).State = EntityState.Modified;
		var result = new MessageBusDataCreateResult<TEntity>();
		result.Entity = request.Item;
		// Assumes an update until a failed save shows that no row exists.
		result.IsNew = false;

		while (true)
		{
			try
			{
				await DataContext.SaveChangesAsync(true, cancellationToken);
				return result;
			}
			catch (DbUpdateConcurrencyException ex)
			{
				// Counts failed saves, so the tenth DbUpdateConcurrencyException is rethrown: at
				// most ten save attempts are made.
				retryCount++;
				if (retryCount == 10)
				{
					throw;
				}

				foreach (var entry in ex.Entries)
				{
					var databaseValues = entry.GetDatabaseValues();
					if (databaseValues != null)
					{
						entry.State = EntityState.Modified;
						// Copying the stored values into OriginalValues lets the next update's
						// concurrency check match the current row, so the item's values overwrite
						// it.
						entry.OriginalValues.SetValues(databaseValues);
						result.IsNew = false;
					}
					else
					{
						// A null result from GetDatabaseValues means the row is gone, so the retry
						// inserts the item instead.
						entry.State = EntityState.Added;
						result.IsNew = true;
					}
				}
			}
		}
	}
}
