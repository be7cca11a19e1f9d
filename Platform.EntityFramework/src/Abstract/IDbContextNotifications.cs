using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Models;
using System;
using System.Reactive.Subjects;

namespace Platform.EntityFramework.Abstract
{
    /// <summary>Уведомления сущностной модели</summary>
    public interface IDbContextNotifications
    {
        /// <summary>Входящий поток уведомлений об изнеменении сущностной модели</summary>
        IObservable<ChangingNotification> ChangingObservable { get; }
        /// <summary>Входящий поток уведомлений об изнеменении сущностной модели</summary>
        IObservable<ChangedNotification> ChangedObservable { get; }
    }
}
