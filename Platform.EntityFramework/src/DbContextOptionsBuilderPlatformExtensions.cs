/*
 * Stores DbOptions on an EF Core options builder as a PlatformDbOptionsExtension. An extension
 * already on the builder is reused and replaced by the copy that WithOptions returns. The generic
 * overload forwards to the plain one and casts back, so calls still chain on the typed builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Platform.EntityFramework.Options;
using Platform.EntityFramework.Services;

namespace Platform.EntityFramework;

/// <summary>
/// Puts the platform's DbOptions into the context options, where PlatformDbContext reads them
/// (PlatformDbOptionsExtension).
/// </summary>
public static class DbContextOptionsBuilderPlatformExtensions
{
    public static DbContextOptionsBuilder SetPlatformOptions(this DbContextOptionsBuilder builder, DbOptions options)
    {
        // AddOrUpdateExtension keys extensions by type, so a second call leaves one extension that
        // holds the latest options.
        var extension = builder.Options.FindExtension<PlatformDbOptionsExtension>() ?? new PlatformDbOptionsExtension();
        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(extension.WithOptions(options));
        return builder;
    }

    public static DbContextOptionsBuilder<TContext> SetPlatformOptions<TContext>(this DbContextOptionsBuilder<TContext> builder, DbOptions options)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)((DbContextOptionsBuilder)builder).SetPlatformOptions(options);
}
