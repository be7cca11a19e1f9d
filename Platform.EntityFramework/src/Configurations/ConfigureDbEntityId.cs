/*
 * Makes the Id property the primary key of every entity type that implements IEntityWithId, and
 * gives that key a database-side default from newid(), SQL Server's function for generating a new
 * GUID. The Priority of -300 places this configuration relative to the other
 * DbModelBuilderConfiguration classes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Platform.EntityFramework.Configurations;

/// <summary>Ensure the model's Id is the Key.</summary>
internal class ConfigureDbEntityId<TContext> : DbModelBuilderConfiguration<TContext>
    where TContext : DbContext
{
    /// <inheritdoc/>
    protected override double Priority => -300;

    /// <inheritdoc/>
    protected override bool Configure(ModelBuilder builder, IMutableEntityType type) => type.ImplementsInterface<IEntityWithId>();

    /// <inheritdoc/>
    protected override void Configure(EntityTypeBuilder builder, TContext context)
    {
        builder.HasKey(nameof(IEntityWithId.Id));

        builder.Property(nameof(IEntityWithId.Id)).HasDefaultValueSql("newid()");
    }
}
