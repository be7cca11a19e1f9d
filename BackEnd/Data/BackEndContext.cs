using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Implementation;
using Platform.EntityFramework.Models;

namespace BackEnd.Data;

/// <summary>
/// The program's context: a PlatformDbContext (interceptors, signals, exception mapping, concurrency
/// processing), created through its factory by the registration the generator writes. Its saves go
/// through Platform.EntityFramework's notifications module, so the data server (Platform.MessageBus.Data) hears each one with its tag.
/// </summary>
[Platform.DependencyInjection.DbContextRegistration]
public class BackEndContext : PlatformDbContext<BackEndContext>, IDbContextNotifications, IDbContextWithTaggedSaveChanges
{
    private const string NotificationKey = nameof(BackEndContext);

    private readonly DbContextNotificationsModule NotificationsModule = new();

    private readonly DbContextNotifications Notifications = new() { NotificationKey = NotificationKey };

    public BackEndContext(DbContextOptions<BackEndContext> options) : base(options)
    {
        NotificationsModule.Initialize(this, base.SaveChanges, base.SaveChangesAsync);
        NotificationsModule.NotificationKey = NotificationKey;
    }

    public DbSet<Note> Notes => Set<Note>();

    public IObservable<ChangingNotification> ChangingObservable => Notifications.ChangingObservable;

    public IObservable<ChangedNotification> ChangedObservable => Notifications.ChangedObservable;

    public override int SaveChanges(bool acceptAllChangesOnSuccess) => SaveChanges(null!, acceptAllChangesOnSuccess);

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        => SaveChangesAsync(null!, acceptAllChangesOnSuccess, cancellationToken);

    public int SaveChanges(string tag, bool acceptAllChangesOnSuccess = true)
        => NotificationsModule.SaveChangesWithNotifications(tag, acceptAllChangesOnSuccess);

    public Task<int> SaveChangesAsync(string tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default)
        => NotificationsModule.SaveChangesWithNotificationsAsync(tag, acceptAllChangesOnSuccess, cancellationToken);
}
