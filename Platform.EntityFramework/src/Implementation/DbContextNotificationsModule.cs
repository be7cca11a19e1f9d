/*
 * Wraps a DbContext's save so that subscribers are told before and after changes are written.
 * Initialize must run first: it stores the context and the two save delegates, and creates the
 * DbContextNotifications object that NotificationKey reads and writes. Each save raises a Changing
 * notification when the tracker has changes, snapshots the Added, Modified and Deleted entries,
 * calls the stored save delegate, and then raises a Changed notification carrying that snapshot.
 * Dispose and the finalizer drop all of these references.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>Модуль уведомлений контекста сущностной модели</summary>
    public class DbContextNotificationsModule : IDbContextNotificationsModule, IDisposable
    {
        private DbContext Context;

        private DbContextNotifications Notifications;

        /// <summary>
        /// The module saves only through these delegates, passing acceptAllChangesOnSuccess and the
        /// token through unchanged.
        /// </summary>
        private Func<bool, int> SaveChanges;
        private Func<bool, CancellationToken, Task<int>> SaveChangesAsync;

        /// <summary>Инициализировать модуль</summary>
        public void Initialize(DbContext context, Func<bool, int> saveChanges, Func<bool, CancellationToken, Task<int>> saveChangesAsync)
        {
            // Initialize creates a fresh notifications object each time it is called, and that
            // object's key starts unset. NotificationKey must be set before a save raises a
            // notification, because the subjects are looked up by that key.
            Notifications = new DbContextNotifications();
            Context = context;
            SaveChanges = saveChanges;
            SaveChangesAsync = saveChangesAsync;
        }

        /// <summary>Уничтожить объект</summary>
        ~DbContextNotificationsModule() { OnDispose(false); }

        /// <summary>Уничтожить объект</summary>
        public void Dispose()
        {
            OnDispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Уничтожить неуправляемые ресурсы</summary>
        protected virtual void OnDispose(bool disposing)
        {
            // Only drops references; the context itself is not disposed here, and Initialize has
            // to run again before the module can save.
            Context = null;
            Notifications = null;
            SaveChanges = null;
            SaveChangesAsync = null;
        }

        /// <summary>Ключ уведомлений</summary>
        /// <remarks>Для разных контекстов в целях различия уведомлений свой ключ</remarks>
        public string NotificationKey
        {
            // Delegates to the notifications object, so the key can be read or written only after
            // Initialize.
            get { return Notifications.NotificationKey; }
            set { Notifications.NotificationKey = value; }
        }

        /// <summary>Сохранить изменения в сущностной модели с оповещением</summary>
        /// <param name="tag">Метка, которую бы хотелось привязать к операции изнеменений в базе</param>
        /// <param name="acceptAllChangesOnSuccess">Удалить удаляемы объекты из контекста</param>
        public virtual int SaveChangesWithNotifications(string tag, bool acceptAllChangesOnSuccess = true) => InternalSaveChanges(tag, acceptAllChangesOnSuccess);
        /// <summary>Сохранить изменения в сущностной модели с оповещением</summary>
        /// <param name="tag">Метка, которую бы хотелось привязать к операции изнеменений в базе</param>
        /// <param name="acceptAllChangesOnSuccess">Удалить удаляемы объекты из контекста</param>
        /// <param name="cancellationToken">Токен отмены</param>
        public virtual Task<int> SaveChangesWithNotificationsAsync(string tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default)
            => InternalSaveChangesAsync(tag, acceptAllChangesOnSuccess, cancellationToken);

        private ChangedNotificationItem CreateNotification(EntityEntry entityEntry)
            => new ChangedNotificationItem(entityEntry.State, entityEntry.Entity);

        private ChangedNotification CreateNotifications(string tag)
        {
            // Picks only Added, Modified and Deleted entries. For example, two added, one modified
            // and one unchanged entity give three items; Unchanged and Detached entries are left
            // out.
            ChangedNotificationItem[] items = Context.ChangeTracker.Entries()
                .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted)
                .Select(e => CreateNotification(e)).ToArray();
            return new ChangedNotification() { Notifications = items, Context = Context, Tag = tag };
        }


        private async Task<int> InternalSaveChangesAsync(string tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default)
        {
            // Changing is raised only when HasChanges reports pending work, and before anything is
            // written.
            if ((Context.ChangeTracker.HasChanges()))
                await Notifications.OnChangingAsync(new ChangingNotification() { Context = Context, Tag = tag }, cancellationToken);
            // The snapshot is taken before saving because a successful save with
            // acceptAllChangesOnSuccess resets entry states, which would leave nothing to report
            // afterwards. It is also taken after the Changing notification, so edits that Changing
            // subscribers make through the context are included.
            var notifications = CreateNotifications(tag);
            int count = await SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            // Changed is raised only when the snapshot has items, and only after the save delegate
            // returns; if the save throws, no Changed notification is sent.
            if ((notifications.Notifications.Length > 0))
                await Notifications.OnChangedAsync(notifications, cancellationToken);
            return count;
        }

        /// <summary>
        /// Synchronous twin of InternalSaveChangesAsync, with the same order of notification,
        /// snapshot, save and notification.
        /// </summary>
        private int InternalSaveChanges(string tag, bool acceptAllChangesOnSuccess = true, bool fromSync = false)
        {
            if ((Context.ChangeTracker.HasChanges()))
                Notifications.OnChanging(new ChangingNotification() { Context = Context, Tag=tag });
            var notifications = CreateNotifications(tag);
            // Returns whatever count the save delegate reports, whether or not any notification
            // was sent.
            int count = SaveChanges(acceptAllChangesOnSuccess);
            if ((notifications.Notifications.Length > 0))
                Notifications.OnChanged(notifications);
            return count;
        }
    }
}
