/*
 * Declares how the save-changes interceptors for one context instance are built.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Services
{
    public interface ISaveChangesInterceptorFactory<TContext>
        where TContext : DbContext
    {
        ISaveChangesInterceptor[] CreateInterceptors(DbContext context);
    }
}
