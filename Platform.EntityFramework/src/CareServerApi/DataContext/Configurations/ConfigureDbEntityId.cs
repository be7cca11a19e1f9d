/*
 * Makes every entity type that implements IEntityWithId use its Id property as the primary key,
 * with the database filling Id on insert.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Platform.EntityFramework;

namespace CareServerApi.DataContext.Configurations;

class ConfigureDbEntityId<TContext> : DbModelBuilderConfiguration<TContext> where TContext : DbContext {
  protected override double Priority => -30;

  protected override void Configure(EntityTypeBuilder builder, TContext context) {
    if (builder.Metadata.ImplementsInterface<IEntityWithId>()) {
      builder.HasKey("Id");
      // newid() is evaluated by SQL Server to produce a new GUID when a row is inserted without
      // one.
      builder.Property("Id").HasDefaultValueSql("newid()");
    }
  }
}
