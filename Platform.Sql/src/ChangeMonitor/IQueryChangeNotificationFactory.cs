/*
 * Contract for creating new query change notification instances.
 */
namespace Platform.Sql.ChangeMonitor
  {
  public interface IQueryChangeNotificationFactory
    {
    public IQueryChangeNotification Create();
    }
  }
