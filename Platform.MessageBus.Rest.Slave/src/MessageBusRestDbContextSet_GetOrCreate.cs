/*
 * Serves a get-or-create request against an Entity Framework context. It stamps the context with
 * the sender from the message header and with the request tag. It then returns the first entity
 * matching the request's string filter with IsNew false. If nothing matches, it adds and saves the
 * request item and returns it with IsNew true.
 */
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.Linq;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus;

namespace Platform.MessageBus.Rest;

[Scoped]
public class MessageBusRestDbContextSet_GetOrCreate<TContext, TEntity> : MessageBusSubjectHandler
	where TContext : DbContext
	where TEntity : class
{
	private readonly TContext DataContext;

	public MessageBusRestDbContextSet_GetOrCreate(TContext context)
	{
		DataContext = context;
	}

	public async Task<MessageBusDataCreateResult<TEntity>> ExecuteAsync(MessageBusEntityGetOrCreate<TEntity> request, CancellationToken cancellationToken)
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
		while (true)
		{
			try
			{
				var entity = await DataContext.Set<TEntity>().AsQueryable().Where(request.Where).FirstOrDefaultAsync();
				if (entity != null)
				{
					return new MessageBusDataCreateResult<TEntity>()
					{
						Entity = entity,
						IsNew = false,
					};
				}

				DataContext.Add(request.Item);
				await DataContext.SaveChangesAsync(true, cancellationToken);
				return new MessageBusDataCreateResult<TEntity>()
				{
					Entity = request.Item,
					IsNew = true
				};
			}
			catch (DbUpdateException)
			{
				// The item is detached so the next pass can repeat the lookup and add it again. On
				// the tenth failed save in a row, the last exception is rethrown.
				DataContext.Entry(request.Item).State = EntityState.Detached;
				retryCount++;
				if (retryCount == 10)
				{
					throw;
				}
			}
		}
	}
}
