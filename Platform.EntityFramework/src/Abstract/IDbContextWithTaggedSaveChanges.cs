/*
 * Declares synchronous and asynchronous save methods that take a string tag;
 * acceptAllChangesOnSuccess defaults to true in both.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract;

public interface IDbContextWithTaggedSaveChanges {
    int SaveChanges(string tag, bool acceptAllChangesOnSuccess = true);

    Task<int> SaveChangesAsync(string tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default(CancellationToken));
}
