/*
 * Lets a context type apply its own settings to DbContextOptionsBuilder.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework;

public interface IDbContextConfigure < TContext > {
    void Configure(DbContextOptionsBuilder builder);
}
