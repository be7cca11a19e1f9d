/*
 * Declares a factory producing query change notification instances for Entity Framework queries.
 */
namespace Platform.EntityFramework.Abstract;

public interface IQueryChangeNotificationFactoryEF {
    IQueryChangeNotificationEF Create();
}
