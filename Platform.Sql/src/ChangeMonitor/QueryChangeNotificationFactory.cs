/*
 * Hands out notifications from the service provider; with the transient registration, each Create
 * returns a new instance with its own NotificationId.
 */
using System;

using Microsoft.Extensions.DependencyInjection;

namespace Platform.Sql.ChangeMonitor
  {
  public class QueryChangeNotificationFactory : IQueryChangeNotificationFactory
    {
    public QueryChangeNotificationFactory(IServiceProvider provider)
      {
      this.Provider = provider;
      }

    private readonly IServiceProvider Provider;

    public IQueryChangeNotification Create()
      {
      return this.Provider.GetService<IQueryChangeNotification>();
      }
    }
  }
