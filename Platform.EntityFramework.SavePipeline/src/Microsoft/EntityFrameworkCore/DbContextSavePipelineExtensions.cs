/*
 * Swaps EF Core's IStateManager for DbContextSavePipelineStateManager, which consumes the steps
 * added by the other Use methods when saving asynchronously.
 */
#nullable enable

using Platform.EntityFramework.SavePipeline;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;

namespace Microsoft.EntityFrameworkCore
{   
    public static class DbContextSavePipelineExtensions
    {
        public static DbContextOptionsBuilder UseSavePipeline(this DbContextOptionsBuilder self)
        {
            self.ReplaceService<IStateManager, DbContextSavePipelineStateManager>();

            return self;
        }
    }
}
