/*
 * Configures the Entity Framework model for one context type in two styles. The first class walks
 * every entity type already in the model: a subclass selects types through the type-filter
 * overload and then configures each selected type through a non-generic entity builder. The second
 * class targets a single entity class and hands its typed builder to the subclass. In both classes
 * the context-level Configure overload runs first, and returning false from it skips all further
 * work. TableName holds the relational table-name annotation of the type being configured, so
 * overrides can read it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata;
using Platform.DependencyInjection;

namespace Platform.EntityFramework
{
	[Singleton(typeof(IDbModelBuilderConfiguration<>))]
	public abstract class DbModelBuilderConfiguration<TContext> : IDbModelBuilderConfiguration<TContext> where TContext : DbContext
	{
		/// <summary>
		/// The interface reads Priority only through this explicit member; subclasses change it by
		/// overriding the protected property.
		/// </summary>
		double IDbModelBuilderConfiguration<TContext>.Priority => Priority;

		void IDbModelBuilderConfiguration<TContext>.Configure(ModelBuilder builder, TContext context)
		{
			if (!Configure(builder, context))
			{
				// stop building
				return;
			}

			// the builder requires configuration
			foreach (IMutableEntityType type in builder.Model.GetEntityTypes())
			{
				// Set before the filter runs, so both the filter and the entity overload see the
				// current type's table name; it is null when the annotation is absent, and after
				// the loop it keeps the last type's value.
				TableName = type.FindAnnotation("Relational:TableName")?.Value?.ToString();

				if (Configure(builder, type))
				{
					EntityTypeBuilder entityBuilder = builder.Entity(type.ClrType);

					Configure(entityBuilder, context);
				}
			}
		}

		protected virtual double Priority => 0;

		protected string? TableName { get; private set; }

		protected virtual bool Configure(ModelBuilder builder, TContext context) => true;

		/// <summary>
		/// Because the default is false, no entity type is configured unless a subclass overrides
		/// this filter.
		/// </summary>
		protected virtual bool Configure(ModelBuilder builder, IMutableEntityType type) => false;

		protected virtual void Configure(EntityTypeBuilder builder, TContext context)
		{
		}
	}

	[Singleton(typeof(IDbModelBuilderConfiguration<>))]
	public abstract class DbModelBuilderConfiguration<TContext, TEntity> : IDbModelBuilderConfiguration<TContext> where TContext : DbContext where TEntity : class
	{
		double IDbModelBuilderConfiguration<TContext>.Priority => Priority;

		void IDbModelBuilderConfiguration<TContext>.Configure(ModelBuilder builder, TContext context)
		{
			// Cleared first, so a call that stops at the context check leaves no table name from
			// an earlier call.
			TableName = null;

			if (!Configure(builder, context))
			{
				// stop building
				return;
			}

			// the builder requires configuration
			EntityTypeBuilder<TEntity> entityBuilder = builder.Entity<TEntity>();

			// Read after Entity<TEntity>(), which adds the entity type to the model if it is not
			// already there, so the metadata always exists at this point.
			TableName = entityBuilder.Metadata.FindAnnotation("Relational:TableName")?.Value?.ToString();

			Configure(entityBuilder, context);
		}

		protected virtual double Priority => 0;

		protected string? TableName { get; private set; }

		protected virtual bool Configure(ModelBuilder builder, TContext context) => true;

		protected virtual void Configure(EntityTypeBuilder<TEntity> builder, TContext context)
		{
		}
	}
}
