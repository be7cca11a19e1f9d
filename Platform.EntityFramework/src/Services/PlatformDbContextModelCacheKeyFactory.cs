/*
 * Supplies EF Core's model cache key, so contexts of one type whose platform options give
 * different model keys get separately built models.
 */
using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;


namespace Platform.EntityFramework.Services;


class PlatformDbContextModelCacheKeyFactory : IModelCacheKeyFactory
{
    public object Create( DbContext context, bool designTime )
    {
        var platformDbContext = context as IPlatformDbContext;

        // Records the design-time flag on the options before their model key is read.
        if( platformDbContext?.PlatformOptions is not null ) 
            platformDbContext.PlatformOptions.IsDesignTime = designTime;
        
        return new ValueTuple<string, bool, object>( context.GetType().FullName, designTime, platformDbContext?.PlatformOptions?.GetModelKey() );
    }
}
