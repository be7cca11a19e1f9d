namespace Platform.OpenData.Server;

/// <summary>
/// A service that a controller derived from OpenDataDbContextControllerBase or OpenDataDbEntityControllerBase
/// receives through its constructor, next to the data context.
/// </summary>
public interface IDataService
{
}
