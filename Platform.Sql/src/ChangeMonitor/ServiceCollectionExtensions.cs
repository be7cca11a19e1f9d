/*
 * Registers the change monitor types. Both factories are singletons, so one connection map is
 * shared. Notifications and connections are transient, so each Create and each new connection key
 * gets its own instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Sql.ChangeMonitor
  {
  public static class ServiceCollectionExtensions
    {
    public static IServiceCollection AddQueryChangeNotifications(this IServiceCollection builder)
      {
      builder.AddSingleton<IQueryChangeNotificationFactory, QueryChangeNotificationFactory>();
      builder.AddTransient<IQueryChangeNotification, QueryChangeNotification>();
      builder.AddTransient<IQueryChangeConnection, QueryChangeConnection>();
      builder.AddSingleton<IQueryChangeConnectionFactory, QueryChangeConnectionFactory>();
      return builder;
      }
    }
  }
