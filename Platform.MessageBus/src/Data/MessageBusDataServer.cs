/*
 * Exposes CRUD and query operations for one entity type over the message bus, backed by Entity
 * Framework. Requests on this entity's topic are routed by subject in OnIncomingMessage, which
 * deserializes the content and runs the matching handler on a background task through
 * ProcessIncomingRequestAsync. Each handler opens its own short-lived context from the factory.
 * Context change notifications for the entity type are forwarded back out on the same topic. The
 * constructor resolves the primary key once, so the handlers that need it can use it without going
 * back to the model.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.Modules.Implementation;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Implementation;
using Platform.MessageBus.Abstract;
using Platform.Services;
using Platform.EntityFramework.Models;
using Platform.MessageBus.Models;
using Platform.Extensions;
using Platform.Logging;

namespace Platform.MessageBus.Data
{
	/// <summary>Base abstract class for message bus controlled data service</summary>
	public abstract class MessageBusDataServer<TContext, TEntity> : ModuleTask where TContext : DatabaseContext where TEntity : class
	{
		#region Private Fields

		private readonly ILogger Logger;

		#endregion

		#region Protected Fields

		/// <summary>The topic name of the data service</summary>
		protected readonly string TopicName;

		/// <summary>The message bus service</summary>
		protected readonly IMessageBus MessageBus;

		/// <summary>The database context factory</summary>
		protected readonly IDatabaseContextFactory ContextFactory;

		/// <summary>TEntity key definition in context</summary>
		protected readonly IKey KeyDefenition;

		#endregion

		#region Constructors

		/// <summary>Default constructor</summary>
		public MessageBusDataServer(ILoggerFactory loggerFactory, IMessageBus messageBus, IDatabaseContextFactory contextFactory)
			: base((ILoggerFactory)null, (IRandomService)null)
		{
			Logger = loggerFactory.CreateLogger<MessageBusDataServer<TContext, TEntity>>();
			MessageBus = messageBus;
			ContextFactory = contextFactory;

			// For example, an entity class named Customer gives the topic
			// "MessageBusDataService_Customer".
			TopicName = "MessageBusDataService_" + typeof(TEntity).Name;

			// The entity must be mapped in TContext's model; otherwise FindEntityType returns null
			// and the constructor fails. The context is only used to read the model and is
			// disposed right away.
			using (var context = CreateContext()) KeyDefenition = context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey();

			MessageBus.AddSupportedIncomingTopic(TopicName, "3.0");
		}

		#endregion

		#region Protected Methods

		/// <summary>Create database context</summary>
		protected virtual TContext CreateContext() => ContextFactory.CreateContext<TContext>();

		#endregion

		#region Public Methods

		/// <summary>Raise data item change notifications</summary>
		public Task RaiseChangeNotificationObservableAsync(ChangeNotificationCollection<TEntity> message, CancellationToken cancellationToken)
			=> MessageBus.SendNotificationAsync(TopicName, "ChangeNotificationObservable", message, cancellationToken);

		#endregion

		#region Private Methods

		#region Message Bus Data Action Handlers

		/// <summary>
		/// Content shapes for the tagged, batch and conditional subjects. GetContent fills these
		/// from the message; item holds the entity or entities, and tag is handed to
		/// SaveChangesAsync.
		/// </summary>
		protected class Request_MessageBusDataService_CreateTagged<T> where T: TEntity
		{
			public T item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_UpdateTagged<T> where T : TEntity
		{
			public T item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_DeleteTagged<T> where T : TEntity
		{
			public T item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_CreateMany<T> where T : TEntity
		{
			public T[] item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_UpdateMany<T> where T : TEntity
		{
			public T[] item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_DeleteMany<T> where T : TEntity
		{
			public T[] item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_GetOrCreate<T> where T : TEntity
		{
			public string @where { get; set; }

			public T item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_UpdateOrCreate<T> where T : TEntity
		{
			public T item { get; set; }

			public string tag { get; set; }
		}

		protected class Request_MessageBusDataService_DeleteIfExists<T> where T : TEntity
		{
			public T item { get; set; }

			public string tag { get; set; }
		}

		private Task<TEntity> OnCreateAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken)
			=> OnCreateAsync(message, item, null, cancellationToken);

		/// <summary>
		/// Add marks the item for insert. After saving, the same instance is returned, so any
		/// store-generated values the context writes back appear in the reply.
		/// </summary>
		private async Task<TEntity> OnCreateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				context.Add(item);
				await context.SaveChangesAsync(tag, true, cancellationToken);

				return item;
			}
		}

		private Task<TEntity> OnUpdateAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken)
			=> OnUpdateAsync(message, item, null, cancellationToken);

		private async Task<TEntity> OnUpdateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				// Attaching with Modified makes the update write every mapped property, not only
				// the ones that changed, so the caller must send a complete entity.
				context.Attach(item).State = EntityState.Modified;
				await context.SaveChangesAsync(tag, true, cancellationToken);

				return item;
			}
		}

		private Task OnDeleteAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken)
			=> OnDeleteAsync(message, item, null, cancellationToken);

		private async Task OnDeleteAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				// Only the key is needed to delete; attaching as Deleted skips a load round trip.
				context.Attach(item).State = EntityState.Deleted;
				await context.SaveChangesAsync(tag, true, cancellationToken);
			}
		}

		private async Task OnCreateManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken)
		{
			// All items share one context and one SaveChangesAsync call. An empty array leads to a
			// save with nothing to write.
			using (var context = CreateContext())
			{
				foreach (var i in item)
					context.Add(i);

				await context.SaveChangesAsync(tag, true, cancellationToken);
			}
		}

		private async Task OnUpdateManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				foreach (var i in item)
					context.Attach(i).State = EntityState.Modified;

				await context.SaveChangesAsync(tag, true, cancellationToken);
			}
		}

		private async Task OnDeleteManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				foreach (var i in item)
					context.Attach(i).State = EntityState.Deleted;

				await context.SaveChangesAsync(tag, true, cancellationToken);
			}
		}

		private async Task<TEntity> OnGetOneAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				// Key values are read from the backing fields in the key's property order. For a
				// composite key (OrderId 5, LineNo 2) this gives [5, 2], which FindAsync matches
				// positionally. If no row exists, null is returned.
				var values = KeyDefenition.Properties.Select(k => k.FieldInfo.GetValue(item)).ToArray();

				return await context.FindAsync<TEntity>(values);
			}
		}

		private async Task<MessageBusDataResults<TEntity>> OnGetAsync(IncomingMessage message, MessageBusDataSelection selection, CancellationToken cancellationToken)
		{
			using (var context = CreateContext())
			{
				// TotalCount is taken before filtering and FilterCount after filtering but before
				// paging. For example, 100 rows with 30 matching Where, Skip 10 and Take 5 gives
				// TotalCount 100, FilterCount 30 and 5 entities.
				var query = context.Set<TEntity>().AsQueryable();

				var results = new MessageBusDataResults<TEntity>();

				results.TotalCount = await query.CountAsync();

				// Where and OrderBy take strings here through string-based query extensions, so
				// the selection's text is parsed as an expression.
				if (!string.IsNullOrEmpty(selection?.Where))
					query = query.Where(selection.Where);

				results.FilterCount = await query.CountAsync();

				if (selection?.Order != null && selection.Order.Any())
					query = query.OrderBy(string.Join(", ", selection.Order));

				if (selection?.Include != null)
					foreach (var include in selection.Include)
						query = query.Include(include);

				// Skip is applied before Take, so the pair selects a page from the filtered,
				// ordered set.
				if (selection?.Skip != null)
					query = query.Skip((int)selection.Skip);

				if (selection?.Take != null)
					query = query.Take((int)selection.Take);

				results.Entities = await query.ToArrayAsync(cancellationToken);

				return results;
			}
		}

		private async Task<MessageBusDataCreateResult<TEntity>> OnGetOrCreateAsync(IncomingMessage message, string where, TEntity item, string tag, CancellationToken cancellationToken)
		{
			int countRetry = 0;

			using (var context = CreateContext())
			{
				// The loop first looks for an existing match and, if there is none, inserts the
				// item. A DbUpdateException, such as a unique-key clash when another request
				// inserted first, leads to another lookup.
				while (true)
				{
					try
					{
						var currentItem = await context.Set<TEntity>().AsQueryable().Where(where).FirstOrDefaultAsync();

						if (currentItem != null)
							return new MessageBusDataCreateResult<TEntity>() { Entity = currentItem, IsNew = false };

						context.Add(item);
						await context.SaveChangesAsync(tag, true, cancellationToken);

						return new MessageBusDataCreateResult<TEntity>() { Entity = item, IsNew = true };
					}
					catch (DbUpdateException)
					{
						// The counter reaches 10 on the tenth failed attempt, so nine failures are
						// retried and the tenth is rethrown to the caller.
						if (++countRetry == 10) throw;
					}
				}
			}
		}

		private async Task<MessageBusDataCreateResult<TEntity>> OnUpdateOrCreateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken)
		{
			int countRetry = 0;

			using (var context = CreateContext())
			{
				// The update is tried first. If it hits no row, EF raises a concurrency exception
				// and the catch block decides per entry whether to keep updating or switch to
				// insert.
				context.Attach(item).State = EntityState.Modified;
				var result = new MessageBusDataCreateResult<TEntity>() { Entity = item, IsNew = false };

				while (true)
				{
					try
					{
						await context.SaveChangesAsync(tag, true, cancellationToken);
						return result;
					}
					catch (DbUpdateConcurrencyException ex)
					{
						// As in GetOrCreate, the tenth consecutive concurrency failure is
						// rethrown.
						if (++countRetry == 10) throw;

						foreach (var entry in ex.Entries)
						{
							// Null database values mean the row does not exist, so the entry is
							// switched to Added and IsNew becomes true. Otherwise the original
							// values are refreshed from the database so the next save passes the
							// concurrency check.
							var databaseValues = entry.GetDatabaseValues();

							if (databaseValues != null)
							{
								entry.State = EntityState.Modified;
								entry.OriginalValues.SetValues(databaseValues);
								result.IsNew = false;
							}
							else
							{
								entry.State = EntityState.Added;
								result.IsNew = true;
							}
						}
					}
				}
			}
		}

		private async Task OnDeleteIfExistsAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken)
		{
			try
			{
				using (var context = CreateContext())
				{
					context.Attach(item).State = EntityState.Deleted;

					await context.SaveChangesAsync(tag, true, cancellationToken);
				}
			}
			catch (DbUpdateConcurrencyException) { }
		}

		protected override async Task OnStartAsync(CancellationToken cancellationToken)
		{
			// The base start logic runs first, and then the two subscriptions are registered with
			// AddDisposable.
			await base.OnStartAsync(cancellationToken);

			using(var context = CreateContext())
				AddDisposable(context.ChangedObservable.SubscribeAsync(OnContextChanges));

			// Only requests on this service's topic reach the dispatcher. Replies and other topics
			// are ignored.
			AddDisposable(MessageBus.IncomingMessages
				.Where(m => (m.MessageHeader.Type == MessageType.Request) && (m.MessageHeader.Topic == TopicName))
				.Subscribe(m => OnIncomingMessage(m, cancellationToken)));
		}
		#endregion

		#region Raise Events Handlers
		/// <summary>
		/// Only changes whose runtime type is exactly TEntity are kept, so derived types and other
		/// entities are dropped. The original Tag is carried over.
		/// </summary>
		private Task OnContextChanges(ChangeNotificationCollection changes, CancellationToken cancellationToken)
		{
			var notification = new ChangeNotificationCollection<TEntity>()
			{
				Tag = changes.Tag,
				Notifications = changes.Notifications
					.Where(change => (change.Entity.GetType() == typeof(TEntity)))
					.Select(change => new ChangeNotification<TEntity>() { State = change.State, Entity = (TEntity)change.Entity })
					.ToArray()
			};

			// Sending runs on a background task and is not awaited, so this handler returns at
			// once. When nothing matched, no notification is sent.
			if (notification.Notifications.Length > 0)
				Task.Run(() => RaiseChangeNotificationObservableAsync(notification, cancellationToken));

			return Task.CompletedTask;
		}
		#endregion

		private void OnIncomingMessage(IncomingMessage message, CancellationToken cancellationToken)
		{
			try
			{
				// Content is deserialized synchronously here, so malformed content throws into the
				// catch below and is logged. The handler work itself runs inside Task.Run, so its
				// exceptions do not reach this catch. Unknown subjects fall to default and are
				// ignored.
				switch (message.MessageHeader.Subject)
				{
				case "Create":
				{
					var request = MessageBus.GetContent<TEntity>(message);
					// Subjects that return a value use the generic ProcessIncomingRequestAsync
					// with the reply type; Delete, the Many subjects and DeleteIfExists use the
					// non-generic overload.
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<TEntity>(message, cancellationToken, c => OnCreateAsync(message, request, c)));
					break;
				}

				case "Update":
				{
					var request = MessageBus.GetContent<TEntity>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<TEntity>(message, cancellationToken, c => OnUpdateAsync(message, request, c)));
					break;
				}

				case "Delete":
				{
					var request = MessageBus.GetContent<TEntity>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnDeleteAsync(message, request, c)));
					break;
				}

				case "CreateTagged":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_CreateTagged<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<TEntity>(message, cancellationToken, c => OnCreateAsync(message, request.item, request.tag, c)));
					break;
				}

				case "UpdateTagged":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_UpdateTagged<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<TEntity>(message, cancellationToken, c => OnUpdateAsync(message, request.item, request.tag, c)));
					break;
				}

				case "DeleteTagged":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_DeleteTagged<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnDeleteAsync(message, request.item, request.tag, c)));
					break;
				}

				case "CreateMany":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_CreateMany<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnCreateManyAsync(message, request.item, request.tag, c)));
					break;
				}

				case "UpdateMany":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_UpdateMany<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnUpdateManyAsync(message, request.item, request.tag, c)));
					break;
				}

				case "DeleteMany":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_DeleteMany<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnDeleteManyAsync(message, request.item, request.tag, c)));
					break;
				}

				case "GetOne":
				{
					var request = MessageBus.GetContent<TEntity>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<TEntity>(message, cancellationToken, c => OnGetOneAsync(message, request, c)));
					break;
				}

				case "Get":
				{
					var request = MessageBus.GetContent<MessageBusDataSelection>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<MessageBusDataResults<TEntity>>(message, cancellationToken, c => OnGetAsync(message, request, c)));
					break;
				}

				case "GetOrCreate":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_GetOrCreate<TEntity>>(message);
					// The where string is the same kind of text expression used by Get, and it
					// selects the row to reuse instead of inserting item.
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<MessageBusDataCreateResult<TEntity>>(message, cancellationToken, c => OnGetOrCreateAsync(message, request.@where, request.item, request.tag, c)));
					break;
				}

				case "UpdateOrCreate":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_UpdateOrCreate<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync<MessageBusDataCreateResult<TEntity>>(message, cancellationToken, c => OnUpdateOrCreateAsync(message, request.item, request.tag, c)));
					break;
				}

				case "DeleteIfExists":
				{
					var request = MessageBus.GetContent<Request_MessageBusDataService_DeleteIfExists<TEntity>>(message);
					Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, c => OnDeleteIfExistsAsync(message, request.item, request.tag, c)));
					break;
				}

				default: break;
				}
			}
			catch (Exception exception) { Logger.Warning(exception, "Processing incoming message " + message.MessageHeader.Topic + ":" + message.MessageHeader.Subject + " Failed"); }
		}
		#endregion
	}
}
