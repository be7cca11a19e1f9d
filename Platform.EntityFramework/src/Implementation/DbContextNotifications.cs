/*
 * Publishes before-save and after-save notifications of the entity model through Rx subjects that
 * are shared by key. Every instance with the same NotificationKey resolves to the same pair of
 * subjects held in static dictionaries, so subscribers reached through one instance see
 * notifications pushed through another. The module calls the internal OnChanging and OnChanged
 * methods or their async forms, and consumers subscribe through the two observable properties.
 * NotificationKey must be set before either subject is first touched.
 */
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Models;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>Уведомления сущностной модели</summary>
    public class DbContextNotifications : IDbContextNotifications
    {
        /// <summary>
        /// Process-wide registry keyed by NotificationKey. Entries are added and never removed, and
        /// each dictionary serves as the lock for its own lookups.
        /// </summary>
        private static Dictionary<string, Subject<ChangingNotification>> _ChangingSubjects = new Dictionary<string, Subject<ChangingNotification>>();
        private static Dictionary<string, Subject<ChangedNotification>> _ChangedSubjects = new Dictionary<string, Subject<ChangedNotification>>();

        /// <summary>
        /// Per-instance cache of the shared subject. Once it is filled, later changes to
        /// NotificationKey no longer change which subject this instance uses.
        /// </summary>
        private Subject<ChangingNotification> _ChangingSubject;
        private Subject<ChangedNotification> _ChangedSubject;

        /// <summary>Ключ уведомлений</summary>
        /// <remarks>Для разных контекстов в целях различия уведомлений свой ключ</remarks>
        public string NotificationKey { get; set; }

        /// <summary>Входящий поток уведомлений об изнеменении сущностной модели</summary>
        public IObservable<ChangingNotification> ChangingObservable => ChangingSubject?.AsObservable();
        /// <summary>Входящий поток уведомлений об изнеменении сущностной модели</summary>
        public IObservable<ChangedNotification> ChangedObservable => ChangedSubject?.AsObservable();

        /// <summary>
        /// Resolves lazily. The first access looks up NotificationKey in the static registry under
        /// its lock, and creates and registers a new subject when the key is absent. For example,
        /// two instances with key "A" share one subject, while key "B" gets its own.
        /// </summary>
        private Subject<ChangingNotification> ChangingSubject
        {
            get
            {
                if (_ChangingSubject == null)
                {
                    lock (_ChangingSubjects)
                    {
                        // TryGetValue writes the found subject, or null, into the instance field;
                        // the assignment below overwrites it when the key is new.
                        if (!_ChangingSubjects.TryGetValue(NotificationKey, out _ChangingSubject))
                            _ChangingSubjects[NotificationKey] = _ChangingSubject = new Subject<ChangingNotification>();
                    }
                }
                return _ChangingSubject;
            }
        }

        /// <summary>
        /// Same lookup as ChangingSubject, against the separate registry of after-save subjects.
        /// </summary>
        private Subject<ChangedNotification> ChangedSubject
        {
            get
            {
                if (_ChangedSubject == null)
                {
                    lock (_ChangedSubjects)
                    {
                        if (!_ChangedSubjects.TryGetValue(NotificationKey, out _ChangedSubject))
                            _ChangedSubjects[NotificationKey] = _ChangedSubject = new Subject<ChangedNotification>();
                    }
                }
                return _ChangedSubject;
            }
        }

        /// <summary>
        /// OnNext runs each subscriber's handler before it returns, so a synchronous save waits for
        /// all subscribers.
        /// </summary>
        internal void OnChanging(ChangingNotification context) => ChangingSubject?.OnNext(context);
        internal void OnChanged(ChangedNotification notifications) => ChangedSubject?.OnNext(notifications);

        /// <summary>
        /// The async forms await OnNextAsync with the caller's token, so the module's async save
        /// can wait for delivery.
        /// </summary>
        internal async Task OnChangingAsync(ChangingNotification context, CancellationToken cancellationToken)
        {
            await ChangingSubject?.OnNextAsync(context, cancellationToken);
        }
        internal async Task OnChangedAsync(ChangedNotification notifications, CancellationToken cancellationToken)
        {
            await ChangedSubject?.OnNextAsync(notifications, cancellationToken);
        }
    }
}
