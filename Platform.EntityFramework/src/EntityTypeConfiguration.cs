/*
 * Lets a subclass configure one entity type for a context through the model-configuration
 * contract. When the model is built, the explicit interface members forward the priority and run
 * two hooks: the whole-model hook first, then the hook for this entity's builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Platform.EntityFramework
{
    public abstract class EntityTypeConfiguration<TContext, TEntity> : IModelConfiguration<TContext>
        where TContext : PlatformDbContext<TContext>
        where TEntity : class
    {
        double IModelConfiguration<TContext>.Priority => Priority;

        void IModelConfiguration<TContext>.Configure(ModelBuilder builder, TContext context)
        {
            Configure(builder, context);
            // The whole-model hook runs before the entity hook, so an override of the entity hook
            // sees anything the model hook added.
            Configure(builder.Entity<TEntity>(), context);
        }

        protected virtual double Priority => default;

        protected virtual void Configure(ModelBuilder builder, TContext context)
        {
        }

        protected virtual void Configure(EntityTypeBuilder<TEntity> builder, TContext context)
        {
        }
    }
}
