/*
 * Registers the Entity Framework layer's services with dependency injection through two extension
 * methods, each returning the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Implementation;
using Platform.Sql.ChangeMonitor;

// ReSharper disable once CheckNamespace
namespace Platform.EntityFramework.Extensions;

public static class ServiceCollectionExtensions {
    public static IServiceCollection AddQueryChangeNotificationsEF(this IServiceCollection builder) {
        // Base change-notification services are registered before the EF-specific ones. Every
        // registration here is transient, so each resolution gets a new instance.
        builder.AddQueryChangeNotifications();
        builder.AddTransient<IQueryChangeNotificationEF, QueryChangeNotificationEF>();
        builder.AddTransient<IQueryChangeNotificationFactoryEF, QueryChangeNotificationFactoryEF>();
        return builder;
    }

    public static IServiceCollection AddDbContextSynchronisationModule(this IServiceCollection builder) {
        // Transient, so a module initialized for one context is never shared with another
        // resolution.
        builder.AddTransient<IDbContextSynchronisationModule, DbContextSynchronisationModule>();
        return builder;
    }
}
