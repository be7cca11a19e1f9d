using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework;

/// <summary>
/// Implementations can turn a DbUpdateException into their own exception type, or leave it as it
/// is.
/// </summary>
public interface IExceptionProcessingService {
    /// <summary>
    ///     Method is called from a generic DbContext Save/ SaveAsync method signatures.
    ///     This method allows for cleanly wrapping exceptions from EF Core into user defined exceptions.
    /// </summary>
    /// <param name="ex"> Exception, instance of <see cref="DbUpdateException" /> that's been thrown from Entity Framework Core Update method. </param>
    void ProcessException(DbUpdateException ex);
}
