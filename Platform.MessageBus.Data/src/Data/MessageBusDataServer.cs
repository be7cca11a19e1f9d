/*
 * Exposes create, update, delete and query operations for one EF Core entity type over a message
 * bus topic named after that type. The constructor reads the entity's primary key from the context
 * model and registers the topic. OnStartAsync then attaches one handler for fourteen request
 * subjects and, if the context raises change notifications, republishes changes to this entity
 * type on the same topic. Each incoming request is deserialized first, then handed to
 * ProcessIncomingRequestAsync on a pool thread, where a private handler opens its own DI scope and
 * context. All writes go through the overridable SaveChangesAsync, which passes along the
 * request's tag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Extensions;
using Platform.EntityFramework.Models;
using Platform.Extensions;
using Platform.Logging;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.Modules.Implementation;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Data
{
  /// <summary>Message Bus Data Server Service</summary>
  public abstract class MessageBusDataServer<TContext, TEntity> : ModuleTask where TContext : DbContext where TEntity : class
  {
    /// <summary>Internal Logger for Module</summary>
    private readonly ILogger Logger;

    /// <summary>
    /// Built from TEntity's short type name, without the namespace. Both incoming requests and
    /// outgoing change notifications use it.
    /// </summary>
    protected readonly string TopicName;

    /// <summary>Service MessageBus Client Library</summary>
    protected readonly IMessageBus MessageBus;

    /// <summary>
    /// Primary key metadata read once in the constructor. Its property order is the key-value order
    /// that FindAsync expects in OnGetOneAsync.
    /// </summary>
    protected readonly IKey KeyDefenition;

    /// <summary>
    /// Every operation creates its own scope from this factory, so concurrent requests never share
    /// a DbContext.
    /// </summary>
    protected readonly IServiceScopeFactory ServiceScopeFactory;

    /// <summary>
    /// TContext must be resolvable from DI, and TEntity must be mapped in its model; otherwise
    /// FindEntityType returns null and the constructor fails.
    /// </summary>
    public MessageBusDataServer(ILoggerFactory loggerFactory, IMessageBus messageBus, IServiceScopeFactory serviceScopeFactory) : base() {
      Logger = loggerFactory.CreateLogger<MessageBusDataServer<TContext, TEntity>>();
      MessageBus = messageBus;
      ServiceScopeFactory = serviceScopeFactory;
      TopicName = $"MessageBusDataService_{typeof(TEntity).Name}";
      // This scope exists only to read model metadata and is disposed right away; no tracking
      // state is kept from it.
      using (IServiceScope scope = serviceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        KeyDefenition = context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey();
      };
      // Only declares that the topic accepts incoming messages. The request handlers are attached
      // later, in OnStartAsync.
      MessageBus.AddSupportedIncomingTopic(TopicName, "3.0");
    }

    /// <summary>
    /// Each request shape pairs an entity with a tag string, or an array of entities for the Many
    /// forms; the GetOrCreate shape also carries a dynamic LINQ where expression.
    /// </summary>
    protected class Request_MessageBusDataService_CreateTagged<T> where T : TEntity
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

    /// <summary>
    /// The where string is a System.Linq.Dynamic.Core predicate, for example Name == "abc",
    /// evaluated against TEntity.
    /// </summary>
    protected class Request_MessageBusDataService_GetOrCreate<T> where T : TEntity
    {
      public string where { get; set; }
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

    /// <summary>Save this object in the database and return the result</summary>
    protected virtual Task<int> SaveChangesAsync(DbContext context, string tag, bool acceptChangesOnSave, CancellationToken cancellationToken) {
      // Every handler calls this for its writes, so an override changes how all writes are saved.
      // The default forwards the tag to the context's tagged save overload.
      return context.SaveChangesAsync(tag, true, cancellationToken);
    }

    /// <summary>
    /// Publishes on this entity's topic under the subject ChangeNotificationObservable.
    /// OnContextChanges calls it for each non-empty batch of changes.
    /// </summary>
    public Task RaiseChangeNotificationObservableAsync(ChangeNotification<TEntity> message, CancellationToken cancellationToken) {
      return MessageBus.SendNotificationAsync(TopicName, "ChangeNotificationObservable", message, cancellationToken);
    }

    /// <summary>
    /// The untagged Create, Update and Delete subjects route through these overloads, which save
    /// with a null tag.
    /// </summary>
    private Task<TEntity> OnCreateAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken) {
      return OnCreateAsync(message, item, null, cancellationToken);
    }

    private Task<TEntity> OnUpdateAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken) {
      return OnUpdateAsync(message, item, null, cancellationToken);
    }

    private Task OnDeleteAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken) {
      return OnDeleteAsync(message, item, null, cancellationToken);
    }

    /// <summary>
    /// Add marks the item and any untracked entities reachable from it as Added. The same instance
    /// is returned, so store-generated key values filled in by the save reach the caller.
    /// </summary>
    private async Task<TEntity> OnCreateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        context.Add(item);
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return item;
      };
    }

    private async Task<TEntity> OnUpdateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Attach followed by Modified marks every property as changed, so all columns are written.
        // If no row matches the key, the save affects zero rows and EF throws
        // DbUpdateConcurrencyException.
        context.Attach(item).State = EntityState.Modified;
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return item;
      };

    }

    private async Task OnDeleteAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Only the key (plus any concurrency token) is needed to delete. A missing row makes the
        // save throw DbUpdateConcurrencyException; OnDeleteIfExistsAsync is the variant that
        // tolerates this.
        context.Attach(item).State = EntityState.Deleted;
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return;
      };

    }

    /// <summary>
    /// All entities in the array are tracked first and saved in one SaveChangesAsync call. An empty
    /// array leads to a save with nothing to write.
    /// </summary>
    private async Task OnCreateManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        foreach (TEntity entity in item) {
          context.Add(entity);
        }
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return;
      };

    }

    /// <summary>
    /// Like OnUpdateAsync but for a batch. Every entity is marked fully modified before the single
    /// save, so one missing row fails the whole call with a concurrency exception.
    /// </summary>
    private async Task OnUpdateManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        foreach (TEntity entity in item) {
          context.Attach(entity).State = EntityState.Modified;
        }
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return;
      };
    }

    /// <summary>
    /// Deletes the whole array in one save. Each entity needs at least its key values set.
    /// </summary>
    private async Task OnDeleteManyAsync(IncomingMessage message, TEntity[] item, string tag, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        foreach (TEntity entity in item) {
          context.Attach(entity).State = EntityState.Deleted;
        }
        await SaveChangesAsync(context, tag, true, cancellationToken);
        return;
      }
    }

    private async Task<TEntity> OnGetOneAsync(IncomingMessage message, TEntity item, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Reads each key property's backing field from the item by reflection, in primary key
        // order. For a composite key (A, B), this yields [A, B].
        object[] keys = KeyDefenition.Properties.Select(k => k.FieldInfo.GetValue(item)).ToArray();
        // FindAsync returns null when no row has these key values, and that null becomes the
        // reply.
        return await context.FindAsync<TEntity>(keys);
      };
    }

    private async Task<MessageBusRestResults<TEntity>> OnGetAsync(IncomingMessage message, MessageBusRestSelection selection, CancellationToken cancellationToken) {
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Builds a query from a nullable selection; a null selection returns every row, and both
        // counts are then equal.
        IQueryable<TEntity> query = context.Set<TEntity>().AsQueryable();
        MessageBusRestResults<TEntity> results = new MessageBusRestResults<TEntity>();
        // TotalCount is taken before filtering. FilterCount is taken after the where clause but
        // before ordering and paging, so it counts all matches, not just the returned page.
        results.TotalCount = await query.CountAsync();
        if (!String.IsNullOrEmpty(selection?.Where)) {
          query = query.Where(selection.Where);
        }
        results.FilterCount = await query.CountAsync();
        if (selection?.Order != null) {
          // One ordering of all the keys: a later OrderBy would replace the earlier ones.
          query = query.OrderBy(string.Join(", ", selection.Order));
        }
        if (selection?.Include != null) {
          foreach (String include in selection.Include) {
            // Includes are navigation paths given as strings, for example "Lines" or
            // "Lines.Product", and are resolved when the query runs.
            query = query.Include(include);
          }
        }
        if (selection?.Skip != null) {
          // Skip is applied before Take, so Skip 20 with Take 10 returns matches 21 through 30 in
          // the current order.
          query = query.Skip(selection.Skip.Value);
        }
        if (selection?.Take != null) {
          query = query.Take(selection.Take.Value);
        }
        results.Entities = await query.ToArrayAsync(cancellationToken);
        return results;
      };
    }

    private async Task<MessageBusDataCreateResult<TEntity>> OnGetOrCreateAsync(IncomingMessage message, string where, TEntity item, string tag, CancellationToken cancellationToken) {
      int count = 0;
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Looks for a match first and inserts only when none exists. If the save throws
        // DbUpdateException, for example because another writer inserted a matching row first, the
        // loop queries again and can return that row with IsNew false.
        while (true) {
          try {
            TEntity exists = await context.Set<TEntity>().AsQueryable().Where(where).FirstOrDefaultAsync();
            if (exists is not null)
              return new MessageBusDataCreateResult<TEntity>() { Entity = exists, IsNew = false };
            context.Add(item);
            await SaveChangesAsync(context, tag, true, cancellationToken);
            return new MessageBusDataCreateResult<TEntity>() { Entity = item, IsNew = true };
          }
          catch (DbUpdateException) {
            // The counter rises on each failed save, so the tenth failure rethrows after nine
            // retries. The item stays tracked as Added in this same context between attempts.
            if (++count == 10)
              throw;
          }
        }
      }
    }

    private async Task<MessageBusDataCreateResult<TEntity>> OnUpdateOrCreateAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken) {
      int count = 0;
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // The first attempt assumes the row exists and tries a full update. The result starts with
        // IsNew false.
        context.Attach(item).State = EntityState.Modified;
        MessageBusDataCreateResult<TEntity> result = new MessageBusDataCreateResult<TEntity>() { Entity = item, IsNew = false };
        while (true) {
          try {
            await SaveChangesAsync(context, tag, true, cancellationToken);
            return result;
          }
          catch (DbUpdateConcurrencyException e) {
            // As in OnGetOrCreateAsync, the tenth concurrency failure rethrows.
            if (++count == 10)
              throw;
            // A concurrency failure means either the row is missing or its stored values differ
            // from the attached originals. GetDatabaseValues queries the current row to decide
            // which case applies.
            foreach (EntityEntry entry in e.Entries) {
              PropertyValues dbValues = entry.GetDatabaseValues();
              if (dbValues is not null) {
                // The row exists, so its current database values become the originals. The next
                // save's concurrency check then matches, and the item overwrites the row.
                entry.State = EntityState.Modified;
                entry.OriginalValues.SetValues(dbValues);
                result.IsNew = false;
              }
              else {
                // No row exists, so the entry switches to Added and the next save inserts it. For
                // example, the first save updates zero rows, this branch runs, the second save
                // inserts, and IsNew returns true.
                entry.State = EntityState.Added;
                result.IsNew = true;
              }
            }
          }
        }
      };
    }

    private async Task OnDeleteIfExistsAsync(IncomingMessage message, TEntity item, string tag, CancellationToken cancellationToken) {
      try {
        using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
          TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
          // Deletes by key like OnDeleteAsync. A row that is already gone makes the save throw
          // DbUpdateConcurrencyException, which is swallowed so the request still succeeds. Any
          // other exception still propagates.
          context.Attach(item).State = EntityState.Deleted;
          await SaveChangesAsync(context, tag, true, cancellationToken);
        }
      }
      catch (DbUpdateConcurrencyException) {
      }
    }

    protected override async Task OnStartAsync(CancellationToken cancellationToken) {
      // The base module start runs before the subscription and handlers are set up.
      await base.OnStartAsync(cancellationToken);
      using (IServiceScope scope = ServiceScopeFactory.CreateScope()) {
        TContext context = scope.ServiceProvider.GetRequiredService<TContext>();
        // Notifications are republished only when the resolved context implements
        // IDbContextNotifications. The subscription is registered with AddDisposable so it is
        // released together with the module.
        if (context is IDbContextNotifications notifications)
          AddDisposable(notifications.ChangedObservable.Subscribe(changes => OnContextChanges(changes, cancellationToken)));
      };

      // Every subject listed here has a matching case in OnIncomingMessage. A new subject must be
      // added in both places, or it is either never delivered or silently ignored.
      MessageBus.AddRequestHandlers(TopicName, ["Create", "Update", "Delete", "CreateTagged", "UpdateTagged", "DeleteTagged", "CreateMany", "UpdateMany", "DeleteMany", "GetOne", "Get", "GetOrCreate", "UpdateOrCreate", "DeleteIfExists"],
        m => OnIncomingMessage(m, cancellationToken));
    }

    private Task OnContextChanges(ChangedNotification changes, CancellationToken cancellationToken) {
      // Keeps only changes whose runtime type is exactly TEntity, so subclasses or proxy types of
      // TEntity are filtered out. Each kept change is copied with its state and cast entity.
      ChangeNotificationItem<TEntity>[] notifications = changes.Notifications.Where(change => change.Entity.GetType() == typeof(TEntity))
        .Select(change => new ChangeNotificationItem<TEntity>() { State = change.State, Entity = (TEntity)change.Entity }).ToArray();
      if (notifications.Length != 0) {
        ChangeNotification<TEntity> notification = new ChangeNotification<TEntity>() { Tag = changes.Tag, Notifications = notifications };
        // The send runs detached from the observer, so the change source is not held up by the
        // bus. Failures of this send are not observed here.
        _ = Task.Run(() => RaiseChangeNotificationObservableAsync(notification, cancellationToken));
      }
      return Task.CompletedTask;
    }

    private void OnIncomingMessage(IncomingMessage message, CancellationToken cancellationToken) {
      try {
        // A subject with no matching case falls through the switch, and the message is dropped
        // without a reply.
        switch (message.MessageHeader.Subject) {
          case "Create": {
            // Content is deserialized on the calling thread, so malformed content throws inside
            // this try block and is logged below.
            TEntity request = MessageBus.GetContent<TEntity>(message);
            // The handler runs on a pool thread with the token c supplied by
            // ProcessIncomingRequestAsync. Exceptions raised after Task.Run starts are not caught
            // by this method's try block.
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnCreateAsync(message, request, c)));
            break;
          }

          case "Update": {
            TEntity request = MessageBus.GetContent<TEntity>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnUpdateAsync(message, request, c)));
            break;
          }

          case "Delete": {
            TEntity request = MessageBus.GetContent<TEntity>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnDeleteAsync(message, request, c)));
            break;
          }

          case "CreateTagged": {
            // Tagged and batch subjects are deserialized into MessageBusDataClient's request
            // types, which must match the JSON shape the client sends.
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_CreateTagged<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnCreateAsync(message, request.item, request.tag, c)));
            break;
          }

          case "UpdateTagged": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_UpdateTagged<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnUpdateAsync(message, request.item, request.tag, c)));
            break;
          }

          case "DeleteTagged": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_DeleteTagged<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnDeleteAsync(message, request.item, request.tag, c)));
            break;
          }

          case "CreateMany": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_CreateMany<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnCreateManyAsync(message, request.item, request.tag, c)));
            break;
          }

          case "UpdateMany": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_UpdateMany<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnUpdateManyAsync(message, request.item, request.tag, c)));
            break;
          }

          case "DeleteMany": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_DeleteMany<TEntity>>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnDeleteManyAsync(message, request.item, request.tag, c)));
            break;
          }

          case "GetOne": {
            TEntity request = MessageBus.GetContent<TEntity>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnGetOneAsync(message, request, c)));
            break;
          }

          case "Get": {
            MessageBusRestSelection request = MessageBus.GetContent<MessageBusRestSelection>(message);
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnGetAsync(message, request, c)));
            break;
          }

          case "GetOrCreate": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_GetOrCreate<TEntity>>(message);
            // The where string comes from the client and is compiled as dynamic LINQ inside
            // OnGetOrCreateAsync.
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnGetOrCreateAsync(message, request.where, request.item, request.tag, c)));
            break;
          }

          case "UpdateOrCreate": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_UpdateOrCreate<TEntity>>(message);
            // UpdateOrCreate replies with a result whose IsNew shows whether the row was inserted.
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnUpdateOrCreateAsync(message, request.item, request.tag, c)));
            break;
          }

          case "DeleteIfExists": {
            var request = MessageBus.GetContent<MessageBusDataClient<TEntity>.Request_MessageBusDataService_DeleteIfExists<TEntity>>(message);
            // Replies without a result even when no row existed.
            Task.Run(() => MessageBus.ProcessIncomingRequestAsync(message, cancellationToken, (c) => OnDeleteIfExistsAsync(message, request.item, request.tag, c)));
            break;
          }

        }
      }
      catch (Exception e) {
        // Logs the topic and subject of the failed message. The exception is not rethrown, so the
        // bus handler keeps running.
        Logger.Warning(e, $"Processing incoming message {message.MessageHeader.Topic}:{message.MessageHeader.Subject} Failed");
      }
    }
  }
}
