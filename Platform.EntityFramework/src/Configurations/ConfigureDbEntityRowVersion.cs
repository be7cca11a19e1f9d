/*
 * Maps a RowVersion property as a database row version, stored through RowVersionToULongConverter,
 * for every entity type implementing IEntityWithRowVersion.
 */
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Converters;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Platform.EntityFramework.Configurations;

internal class ConfigureDbEntityRowVersion < TContext >: DbModelBuilderConfiguration<TContext> where TContext: DbContext {
    private readonly RowVersionToULongConverter rowVersionConverter = new RowVersionToULongConverter();
    protected override double Priority => -200;
    /// <summary>
    /// Entity-type filter: only types implementing IEntityWithRowVersion get the configuration
    /// below.
    /// </summary>
    protected override bool Configure(ModelBuilder builder, IMutableEntityType type) => type.ImplementsInterface<IEntityWithRowVersion>();

    /// <summary>
    /// IsRowVersion makes the column a concurrency token, so EF Core checks it on update and delete
    /// and throws DbUpdateConcurrencyException on mismatch.
    /// </summary>
    protected override void Configure(EntityTypeBuilder builder, TContext context) => builder.Property("RowVersion")
                                                                                              .HasConversion(this.rowVersionConverter)
                                                                                              .IsRowVersion();
}
