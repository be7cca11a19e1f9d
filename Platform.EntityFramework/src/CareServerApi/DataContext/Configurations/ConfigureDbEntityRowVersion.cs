/*
 * Marks the RowVersion property of every entity type that implements IEntityWithRowVersion as a
 * row version, which EF Core also treats as a concurrency token, and stores it through
 * RowVersionToULongConverter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Platform.EntityFramework;
using Platform.EntityFramework.Converters;

namespace CareServerApi.DataContext.Configurations;

class ConfigureDbEntityRowVersion<TContext> : DbModelBuilderConfiguration<TContext> where TContext : DbContext {
  protected override double Priority => -20;

  /// <summary>
  /// A single converter instance is reused for every entity type that this configuration object
  /// handles.
  /// </summary>
  RowVersionToULongConverter rowVersionConverter = new();

  protected override void Configure(EntityTypeBuilder builder, TContext context) {
    if (builder.Metadata.ImplementsInterface<IEntityWithRowVersion>()) {
      builder.Property("RowVersion")
        .HasConversion(rowVersionConverter)
        .IsRowVersion();
    }
  }
}
