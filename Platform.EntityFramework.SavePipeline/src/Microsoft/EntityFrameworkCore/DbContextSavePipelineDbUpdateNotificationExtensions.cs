/*
 * Adds changing-notification or changed-notification steps for TContext to the save pipeline. Each
 * method reuses the existing pipeline options extension, or creates one, and writes it back. Steps
 * are appended in call order, so calling UseChangingNotifications before UseChangedNotifications
 * places the changing step ahead of the changed step in the pipeline list.
 */
using System;
using Platform.EntityFramework.DbUpdateNotification;
using Platform.EntityFramework.SavePipeline;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;


namespace Microsoft.EntityFrameworkCore
{
    public static class DbContextSavePipelineDbUpdateNotificationExtensions
    {
        public static DbContextOptionsBuilder UseChangingNotifications<TContext>(this DbContextOptionsBuilder self, IServiceProvider provider) where TContext : DbContext
        {

            var options = self.Options.FindExtension<DbContextSavePipelineOptionsExtentions>() ?? new DbContextSavePipelineOptionsExtentions();

            // Resolved from the captured provider, not from the factory's argument.
            options.AddStep(_ => provider.GetService<DbContextSavePipelineChangingNotificationStep<TContext>>()!);

            ((IDbContextOptionsBuilderInfrastructure)self).AddOrUpdateExtension(options);

            return self;
        }

        public static DbContextOptionsBuilder UseChangedNotifications<TContext>(this DbContextOptionsBuilder self, IServiceProvider provider) where TContext : DbContext
        {

            var options = self.Options.FindExtension<DbContextSavePipelineOptionsExtentions>() ?? new DbContextSavePipelineOptionsExtentions();

            // Follows the same pattern as the changing step, for the changed-notification step.
            options.AddStep(_ => provider.GetService<DbContextSavePipelineChangedNotificationStep<TContext>>()!);

            ((IDbContextOptionsBuilderInfrastructure)self).AddOrUpdateExtension(options);

            return self;
        }        
    }
}
