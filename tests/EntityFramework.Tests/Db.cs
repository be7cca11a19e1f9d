using System.ComponentModel.DataAnnotations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Logging;
using Platform.EntityFramework;
using Platform.EntityFramework.Options;

namespace EntityFramework.Tests;

public class Item : IEntityWithDateCreated
{
    public Guid Id { get; set; }

    [ConcurrencyCheck]
    public string Name { get; set; } = "";

    public DateTimeOffset DateCreated { get; set; }

    public Guid? ParentId { get; set; }
    public Item? Parent { get; set; }
}

public class ItemContext(DbContextOptions<ItemContext> options) : PlatformDbContext<ItemContext>(options)
{
    public DbSet<Item> Items => Set<Item>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<Item>().HasIndex(i => i.Name).IsUnique();
    }
}

/// <summary>The caller's factory: the base factory's merged options, on an open SQLite connection.</summary>
public class ItemContextFactory(SqliteConnection connection) : PlatformDbContextFactoryBase<ItemContext>
{
    public override void Configure(DbContextOptionsBuilder builder, DbOptions? options = null, string? name = null)
    {
        var config = GetOptions(options, name);
        builder.UseSqlite(connection).SetPlatformOptions(config);
    }
}

/// <summary>The parts' registrations as the program makes them, over one in-memory SQLite database.</summary>
public sealed class Db : IDisposable
{
    public SqliteConnection Connection { get; } = new("Data Source=:memory:");
    public ServiceProvider Services { get; }

    public Db(Action<IServiceCollection>? configure = null)
    {
        Connection.Open();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Database:MigrationLevel"] = "" }).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>));
        services.AddSingleton<IConfiguration>(configuration);
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Signals.Module.ConfigureServices(services, configuration);
        Platform.EntityFramework.Module.ConfigureServices(services, configuration);
        Platform.EntityFramework.SavePipeline.Module.ConfigureServices(services, configuration);
        services.AddSingleton(Connection);
        services.AddSingleton<ItemContextFactory>();
        services.AddSingleton<IPlatformDbContextConfigure<ItemContext>>(s => s.GetRequiredService<ItemContextFactory>());
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        ServiceHost.SetProvider(Services);
        using var context = Create();
        context.Database.EnsureCreated();
    }

    public ItemContext Create(ConcurrencyMode? mode = null) =>
        Services.GetRequiredService<ItemContextFactory>().CreateDbContext(new DbOptions { ConcurrencyMode = mode });

    public void Dispose()
    {
        Services.Dispose();
        Connection.Dispose();
    }
}

/// <summary>PlatformDbContext reads its services from the process-wide ServiceHost, so these tests run one at a time.</summary>
[CollectionDefinition("Db", DisableParallelization = true)]
public class DbCollection;
