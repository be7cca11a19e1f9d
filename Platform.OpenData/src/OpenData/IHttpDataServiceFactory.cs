namespace Platform.OpenData;

// Provides data service contexts from the service container.
public interface IHttpDataServiceFactory
{
    // Gets the data service context of the specified type.
    TService GetDataService<TService>() where TService : HttpDataServiceContext;
}
