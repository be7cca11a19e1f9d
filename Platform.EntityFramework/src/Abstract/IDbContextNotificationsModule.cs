using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Models;
using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract
{
    /// <summary>Модуль уведомлений контекста сущностной модели</summary>
    public interface IDbContextNotificationsModule
    {
        /// <summary>Ключ уведомлений</summary>
        /// <remarks>Для разных контекстов в целях различия уведомлений свой ключ</remarks>
        string NotificationKey { get; set; }

        /// <summary>Инициализировать модуль</summary>
        void Initialize(DbContext context, Func<bool, int> saveMethod, Func<bool, CancellationToken, Task<int>> saveMethodAsync);

        /// <summary>Сохранить изменения в сущностной модели с оповещением</summary>
        /// <param name="tag">Метка, которую бы хотелось привязать к операции изнеменений в базе</param>
        /// <param name="acceptAllChangesOnSuccess">Удалить удаляемы объекты из контекста</param>
        int SaveChangesWithNotifications(string tag, bool acceptAllChangesOnSuccess = true);

        /// <summary>Сохранить изменения в сущностной модели с оповещением</summary>
        /// <param name="tag">Метка, которую бы хотелось привязать к операции изнеменений в базе</param>
        /// <param name="acceptAllChangesOnSuccess">Удалить удаляемы объекты из контекста</param>
        /// <param name="cancellationToken">Токен отмены</param>
        Task<int> SaveChangesWithNotificationsAsync(string tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default);
    }
}
