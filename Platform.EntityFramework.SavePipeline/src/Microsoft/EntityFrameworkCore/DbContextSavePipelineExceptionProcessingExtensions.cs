/*
 * Adds the SQL exception processing step to the save pipeline. Its position decides which
 * following steps, and the final save, it wraps when turning DbUpdateExceptions into typed
 * exceptions.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework.ExceptionProcessing;
using Platform.EntityFramework.SavePipeline;

namespace Microsoft.EntityFrameworkCore
{
    public static class DbContextSavePipelineExceptionProcessingExtensions
    {
        public static DbContextOptionsBuilder UseExceptionProcessing(this DbContextOptionsBuilder self, IServiceProvider provider)
        {
            var options = self.Options.FindExtension<DbContextSavePipelineOptionsExtentions>() ?? new DbContextSavePipelineOptionsExtentions();

            // Resolved from the captured application provider; the factory's argument is unused.
            options.AddStep(_ => provider.GetService<DbContextSavePipelineSqlExceptionProcessingStep>()!);

            ((IDbContextOptionsBuilderInfrastructure)self).AddOrUpdateExtension(options);

            return self;
        }
    }
}
