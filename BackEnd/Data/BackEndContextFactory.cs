using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;
using Platform.EntityFramework.Options;

namespace BackEnd.Data;

/// <summary>
/// The program's context factory. It takes the merged <c>Database</c> settings from the base factory and
/// chooses SQLite (a file named by <c>Database:ConnectionString</c>) where the base factory chooses SQL Server.
/// </summary>
public class BackEndContextFactory : PlatformDbContextFactoryBase<BackEndContext>
{
    public override void Configure(DbContextOptionsBuilder builder, DbOptions? options = null, string? name = null)
    {
        var config = GetOptions(options, name);
        builder.UseSqlite(config.ConnectionString)
               .SetPlatformOptions(config);
        config.ConfigurationCallback?.Invoke(builder);
    }
}
