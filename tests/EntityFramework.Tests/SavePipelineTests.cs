/*
 * Tests a save pipeline that DbContext options set up: exception mapping, a changing notification,
 * business rules run again and again until none reports a change, and a changed notification. Each
 * test instance opens its own in-memory SQLite database and keeps it open. It builds contexts over
 * that database with its own services, so the rule and handlers are singletons that every context
 * of that test shares. The rule and handlers append to one Calls list, and the tests compare that
 * list with the order they expect.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework;
using Platform.EntityFramework.BusinessLogic;
using Platform.EntityFramework.DbUpdateNotification;
using Platform.EntityFramework.ExceptionProcessing;

namespace EntityFramework.Tests;

/// <summary>
/// Implements IEntityWithDateCreated, and the save test expects DateCreated to be filled in when
/// the row is inserted.
/// </summary>
public class Row : IEntityWithDateCreated
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Upper { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    /// <summary>
    /// Nullable foreign key to another row through Owner; pointing it at an id that no row has is
    /// how the foreign key violation is caused.
    /// </summary>
    public Guid? OwnerId { get; set; }
    public Row? Owner { get; set; }
}

public class PipelineContext(DbContextOptions options) : DbContext(options)
{
    public DbSet<Row> Rows => Set<Row>();

    /// <summary>
    /// The unique index on Name makes a second row named "taken" fail as a unique constraint
    /// violation.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Row>().HasIndex(r => r.Name).IsUnique();
}

/// <summary>A business rule: sets Upper from Name, reporting a change until it holds.</summary>
public class UpperRule(Calls calls) : IBusinessLogic<PipelineContext>
{
    public Task<bool> RunAsync(PipelineContext context, DateTimeOffset now, CancellationToken cancellationToken)
    {
        calls.Add("rule");
        var changed = false;
        // Scans every tracked row, not only added ones, and rewrites Upper wherever it differs
        // from the upper-cased Name. Returning true makes the pipeline run the rules again, and
        // the next pass finds nothing to change, which ends the loop.
        foreach (var row in context.ChangeTracker.Entries<Row>().Select(e => e.Entity).Where(r => r.Upper != r.Name?.ToUpperInvariant()))
        {
            row.Upper = row.Name?.ToUpperInvariant();
            changed = true;
        }
        return Task.FromResult(changed);
    }
}

public class Handlers(Calls calls) : IDbUpdateDataChangingHandler<PipelineContext>, IDbUpdateDataChangedHandler<PipelineContext>
{
    public Task OnDataChangingAsync(PipelineContext context, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Records how many rows are in the Added state when the changing notification fires, so
        // "changing 1" shows that it runs before the save and sees the one new row.
        calls.Add("changing " + context.ChangeTracker.Entries<Row>().Count(e => e.State == EntityState.Added));
        return Task.CompletedTask;
    }

    public Task OnDataChangedAsync(PipelineContext context, DateTimeOffset now, CancellationToken cancellationToken)
    {
        calls.Add("changed");
        return Task.CompletedTask;
    }
}

[Collection("Db")]
public class SavePipelineTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while a connection to it stays open, so this
    /// connection is opened in the constructor and disposed only in Dispose; every context from
    /// Create shares it.
    /// </summary>
    private readonly SqliteConnection Connection = new("Data Source=:memory:");
    private readonly Db Db;

    public SavePipelineTests()
    {
        Connection.Open();
        // Handlers is registered once, and both notification interfaces resolve that same
        // instance, so one object receives both calls.
        Db = new Db(s => s.AddSingleton<Calls>()
                          .AddSingleton<IBusinessLogic<PipelineContext>, UpperRule>()
                          .AddSingleton<Handlers>()
                          .AddSingleton<IDbUpdateDataChangingHandler<PipelineContext>>(p => p.GetRequiredService<Handlers>())
                          .AddSingleton<IDbUpdateDataChangedHandler<PipelineContext>>(p => p.GetRequiredService<Handlers>()));
        using var context = Create();
        // Creates the schema, including the unique index, before any test context saves.
        context.Database.EnsureCreated();
    }

    public void Dispose()
    {
        Db.Dispose();
        Connection.Dispose();
    }

    /// <summary>The steps in the order a caller gives them: errors first, then notifications around the rules.</summary>
    private PipelineContext Create() => new(new DbContextOptionsBuilder<PipelineContext>()
        .UseSqlite(Connection)
        // EF keeps one internal provider per options shape; each test's steps come from its own services.
        .EnableServiceProviderCaching(false)
        .UseSavePipeline()
        .UseExceptionProcessing(Db.Services)
        .UseChangingNotifications<PipelineContext>(Db.Services)
        .UseBusinessLogic<PipelineContext>(Db.Services)
        .UseChangedNotifications<PipelineContext>(Db.Services)
        .Options);

    [Fact]
    public async Task Save_RunsTheRulesUntilStable_StampsDateCreated_AndNotifiesAroundTheSave()
    {
        await using var context = Create();
        var row = context.Rows.Add(new Row { Name = "a" }).Entity;

        await context.SaveChangesAsync();

        Assert.Equal("A", row.Upper);
        Assert.NotEqual(default, row.DateCreated);
        // The changing handler sees one added row; the rule upper-cases "a" and reports a change;
        // it runs again and finds nothing; then the changed handler runs.
        Assert.Equal(["changing 1", "rule", "rule", "changed"], Db.Services.GetRequiredService<Calls>());
        // A second context reads through the shared connection, which shows that Upper was written
        // by the save and not only set in memory.
        await using var other = Create();
        Assert.Equal("A", (await other.Rows.SingleAsync()).Upper);
    }

    public static TheoryData<string, Type> Violations => new()
    {
        { "unique", typeof(DbUpdateUniqueConstraintException) },
        { "null", typeof(DbUpdateCannotInsertNullException) },
        { "foreign key", typeof(DbUpdateReferenceConstraintException) },
    };

    [Theory]
    [MemberData(nameof(Violations))]
    public async Task Save_MapsTheSqliteErrorToItsDbUpdateException(string violation, Type expected)
    {
        // Seeds the row named "taken" in its own context, so the unique case has a row to clash
        // with and the failing context tracks only the bad row.
        await using (var seed = Create())
        {
            seed.Rows.Add(new Row { Name = "taken" });
            await seed.SaveChangesAsync();
        }
        await using var context = Create();
        // The "null" case gets round the non-nullable Name to reach the NOT NULL column; the
        // default arm points OwnerId at a random id that no row has.
        context.Rows.Add(violation switch
        {
            "unique" => new Row { Name = "taken" },
            "null" => new Row { Name = null! },
            _ => new Row { Name = "child", OwnerId = Guid.NewGuid() },
        });

        var exception = await Record.ExceptionAsync(() => context.SaveChangesAsync());

        // The test expects each SQLite constraint failure to come out as the matching exception
        // type from the theory data.
        Assert.IsType(expected, exception);
    }
}
