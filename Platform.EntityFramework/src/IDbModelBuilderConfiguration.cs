using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.EntityFramework;

/// <summary>
/// Configurations are applied in order of Priority. Equal values keep the order in which they were
/// registered.
/// </summary>
public interface IDbModelBuilderConfiguration<TContext> where TContext: DbContext {
    /// <summary>
    /// Core database model building interface
    /// </summary>
    /// <param name="builder"><see cref="ModelBuilder"/> The EF core database <see cref="ModelBuilder"/> instance that we modify</param>
    /// <param name="context"><see cref="DbContext"/> instance of the current builder context</param>
    void Configure(ModelBuilder builder, TContext context);

    /// <summary>
    /// Configuration IModelBuilderConfiguration execution order, by default all processors are executed in the same order as they are registered.
    /// </summary>
    double Priority {
        // Configurations in this library use negative values to place themselves, for example -200
        // for row versions.
        get;
    }
}
