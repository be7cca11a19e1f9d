/*
 * Adds a save-pipeline step that resolves DbContextSavePipelineBusinessLogicStep<TContext>. It
 * reuses the context's pipeline options extension if there is one, so steps pile up in call order.
 */
using System;
using Platform.EntityFramework.BusinessLogic;
using Platform.EntityFramework.SavePipeline;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.EntityFrameworkCore
{
    public static class DbContextSavePipelineBusinessLogicExtensions
    {
        public static DbContextOptionsBuilder UseBusinessLogic<TContext>(this DbContextOptionsBuilder self, IServiceProvider provider) where TContext : DbContext {

            var options = self.Options.FindExtension<DbContextSavePipelineOptionsExtentions>() ?? new DbContextSavePipelineOptionsExtentions();

            // The factory ignores its own argument and resolves from the captured provider.
            options.AddStep(p => provider.GetService<DbContextSavePipelineBusinessLogicStep<TContext>>()!);

            ((IDbContextOptionsBuilderInfrastructure)self).AddOrUpdateExtension(options);

            return self;
        }
    }
}
