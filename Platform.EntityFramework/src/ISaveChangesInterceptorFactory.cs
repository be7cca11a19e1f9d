/*
 * Builds the save-changes interceptors for a given context instance of type TContext.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework;

internal interface ISaveChangesInterceptorFactory <TContext> where TContext: DbContext {
    ISaveChangesInterceptor<TContext>[] CreateInterceptors(TContext context);
}
