/*
 * Test fixtures for the EntityFramework tests: an Item entity with a concurrency-checked unique
 * name and a parent reference, Setting rows for configuration, the ItemContext, a factory that
 * applies the platform's merged options on one SQLite connection, and Db, which wires the platform
 * modules into either a plain ServiceCollection or a host. Db opens the in-memory connection first
 * and closes it last, since SQLite keeps an in-memory database only while its connection is open;
 * every context from Create shares it. The constructor sets the process-wide provider before
 * creating any context.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.EntityFramework.Configuration;
using Platform;
using Platform.Logging;
using Platform.EntityFramework;
using Platform.EntityFramework.Options;

namespace EntityFramework.Tests;

public class Item : IEntityWithDateCreated
{
    public Guid Id { get; set; }

    /// <summary>
    /// EF Core puts concurrency-check properties in the WHERE clause of updates and deletes, so a
    /// rename or delete by another context makes a later save of this row a conflict.
    /// </summary>
    [ConcurrencyCheck]
    public string Name { get; set; } = "";

    public DateTimeOffset DateCreated { get; set; }

    /// <summary>
    /// A nullable reference to another Item makes the table self-referencing; a ParentId matching
    /// no row gives the foreign-key violation test.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Item? Parent { get; set; }
}

public class Setting : IConfigurationOption
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

public class ItemContext(DbContextOptions<ItemContext> options) : PlatformDbContext<ItemContext>(options)
{
    public DbSet<Item> Items => Set<Item>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // The base call runs first so the platform's model setup is kept; the unique index gives
        // the unique-constraint test.
        modelBuilder.Entity<Item>().HasIndex(i => i.Name).IsUnique();
    }
}

/// <summary>The caller's factory: the base factory's merged options, on an open SQLite connection.</summary>
public class ItemContextFactory(SqliteConnection connection) : PlatformDbContextFactoryBase<ItemContext>
{
    public override void Configure(DbContextOptionsBuilder builder, DbOptions? options = null, string? name = null)
    {
        // Merges the given options and name with the base factory's; the result is put on the
        // shared connection.
        var config = GetOptions(options, name);
        builder.UseSqlite(connection).SetPlatformOptions(config);
    }
}

/// <summary>The parts' registrations as the program makes them, over one in-memory SQLite database.</summary>
public sealed class Db : IDisposable
{
    public SqliteConnection Connection { get; } = new("Data Source=:memory:");
    public IServiceProvider Services { get; }
    public IHost? Host { get; }

    /// <param name="host">When given, the registrations go into this host's services and the host is built.</param>
    public Db(Action<IServiceCollection>? configure = null, IHostBuilder? host = null)
    {
        Connection.Open();
        var settings = new Dictionary<string, string?> { ["Database:MigrationLevel"] = "" };
        if (host is null)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var services = new ServiceCollection();
            // Only this path registers IConfiguration by hand; the host path gets it from the
            // host.
            services.AddSingleton<IConfiguration>(configuration);
            Register(services, configuration, configure);
            Services = services.BuildServiceProvider();
        }
        else
        {
            // Registration runs with the host's configuration, which includes the in-memory
            // settings and any source the caller's builder added.
            Host = host.ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings))
                       .ConfigureServices((c, services) => Register(services, c.Configuration, configure))
                       .Build();
            Services = Host.Services;
        }
        // Must come before the first Create, because the context reads its services from the
        // process-wide ServiceHost.
        ServiceHost.SetProvider(Services);
        using var context = Create();
        // Creates the schema in the fresh in-memory database.
        context.Database.EnsureCreated();
    }

    private void Register(IServiceCollection services, IConfiguration configuration, Action<IServiceCollection>? configure)
    {
        services.AddLogging();
        services.AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>));
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.Signals.Module.ConfigureServices(services, configuration);
        Platform.EntityFramework.Module.ConfigureServices(services, configuration);
        Platform.EntityFramework.SavePipeline.Module.ConfigureServices(services, configuration);
        services.AddSingleton(Connection);
        services.AddSingleton<ItemContextFactory>();
        // Forwards to the same singleton, so both service types reach one factory instance.
        services.AddSingleton<IPlatformDbContextConfigure<ItemContext>>(s => s.GetRequiredService<ItemContextFactory>());
        // Runs last, so a test's own registrations come after the modules'.
        configure?.Invoke(services);
    }

    public ItemContext Create(ConcurrencyMode? mode = null) =>
        Services.GetRequiredService<ItemContextFactory>().CreateDbContext(new DbOptions { ConcurrencyMode = mode });

    public void Dispose()
    {
        // The connection is disposed last, which also drops the in-memory database.
        Host?.Dispose();
        (Services as IDisposable)?.Dispose();
        Connection.Dispose();
    }
}

/// <summary>PlatformDbContext reads its services from the process-wide ServiceHost, so these tests run one at a time.</summary>
[CollectionDefinition("Db", DisableParallelization = true)]
public class DbCollection;
