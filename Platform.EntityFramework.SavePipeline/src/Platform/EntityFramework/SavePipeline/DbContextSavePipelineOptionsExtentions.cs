/*
 * An EF Core options extension that collects save-pipeline step factories in the order they are
 * added. It registers them, along with clock and timestamp services, in the context's service
 * collection. Each factory becomes a singleton IDbContextSavePipeline, so the state manager
 * receives the steps in registration order.
 */
using System;
using System.Collections.Generic;
using Platform.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Platform.EntityFramework.SavePipeline
{
    public class DbContextSavePipelineOptionsExtentions : CoreOptionsExtension
    {
        List<Func<IServiceProvider,IDbContextSavePipeline>> PipelineSteps;

        public DbContextSavePipelineOptionsExtentions()
        {
            PipelineSteps = new List<Func<IServiceProvider, IDbContextSavePipeline>>();
        }
        public DbContextSavePipelineOptionsExtentions(DbContextSavePipelineOptionsExtentions copyFrom) : base(copyFrom)
        {
            // Copies the list so that steps added to a clone are not seen by the extension it came
            // from.
            PipelineSteps = new List<Func<IServiceProvider, IDbContextSavePipeline>>(copyFrom.PipelineSteps);
        }

        protected override CoreOptionsExtension Clone() => new DbContextSavePipelineOptionsExtentions(this);


        public void AddStep(Func<IServiceProvider,IDbContextSavePipeline> step)
        {
            PipelineSteps.Add(step);
        }

        public override void ApplyServices(IServiceCollection services)
        {
            base.ApplyServices(services);

            services.AddSingleton<IClockService, ClockService>();
            services.AddSingleton<ITimestampService, TimestampService>();

            foreach (var step in PipelineSteps)
            {
                // Infers IDbContextSavePipeline as the service type from the factory's return
                // type.
                services.AddSingleton(step);
            }
        }
    }
}
