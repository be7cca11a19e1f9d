/*
 * Exercises PlatformDbContext through the Db fixture: save-pipeline interceptors running in
 * dependency order, DateCreated stamping and the save signals; SQLite constraint errors mapped to
 * platform exceptions; conflicts settled by each concurrency mode; table ordering with a
 * self-referencing table; and a context registered under two names. The tests share the "Db"
 * collection so they run one at a time against the process-wide provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework;
using Platform.EntityFramework.Signals;
using Platform.Signals;

namespace EntityFramework.Tests;

/// <summary>Records the order in which the save pipeline calls the interceptors.</summary>
public class Calls : List<string>;

public class FirstInterceptor(Calls calls) : SaveChangesInterceptorBase<ItemContext>
{
    /// <summary>
    /// Depending on SecondInterceptor makes SecondInterceptor run before this one in every pass.
    /// </summary>
    public override string[] Dependencies => [nameof(SecondInterceptor)];
    protected override bool OnSavingChanges(bool nested) { calls.Add("saving " + Name); return false; }
    /// <summary>
    /// The async path delegates to the synchronous one, so both record the same call.
    /// </summary>
    protected override Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken) => Task.FromResult(OnSavingChanges(nested));
    protected override Task OnSavedChangesAsync(CancellationToken cancellationToken) { calls.Add("saved " + Name); return Task.CompletedTask; }
}

public class SecondInterceptor(Calls calls) : SaveChangesInterceptorBase<ItemContext>
{
    protected override Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken) { calls.Add("saving " + Name); return Task.FromResult(false); }
    protected override Task OnSavedChangesAsync(CancellationToken cancellationToken) { calls.Add("saved " + Name); return Task.CompletedTask; }
}

/// <summary>A context registered twice, under two names.</summary>
[Platform.EntityFramework.DbContextRegistration(name: "first"), Platform.EntityFramework.DbContextRegistration(name: "second")]
public class TwiceRegisteredContext(DbContextOptions<TwiceRegisteredContext> options) : DbContext(options);

[Collection("Db")]
public class PlatformDbContextTests
{
    [Fact]
    public async Task Save_RunsInterceptorsInDependencyOrder_StampsDateCreated_AndRaisesTheSignals()
    {
        using var db = new Db(s => s.AddSingleton<Calls>()
                                    .AddTransient<ISaveChangesInterceptor<ItemContext>, FirstInterceptor>()
                                    .AddTransient<ISaveChangesInterceptor<ItemContext>, SecondInterceptor>());
        var signals = db.Services.GetRequiredService<ISignalService>();
        var raised = new List<string>();
        // Each handler appends to one list so the assertion sees the order the signals were
        // raised.
        Task Add(string name) { raised.Add(name); return Task.CompletedTask; }
        using var saving = signals.SubscribeAsync<DataContextSavingChangesSignal<ItemContext>>((_, _, _) => Add("saving"));
        using var saved = signals.SubscribeAsync<DataContextSavedChangesSignal<ItemContext>>((_, _, _) => Add("saved"));
        // Reports how many entries the save changed; one added item gives "accepted 1".
        using var accepted = signals.SubscribeAsync<DataContextAcceptedChangesSignal<ItemContext>>((_, s, _) => Add("accepted " + s.SaveChangesChangedEntityEntries.Count));

        await using var context = db.Create();
        var item = context.Items.Add(new Item { Name = "a" }).Entity;
        await context.SaveChangesAsync();

        // The created-date stamp is a change, so the saving pass runs once more before the save.
        Assert.Equal(["saving SecondInterceptor", "saving FirstInterceptor", "saving SecondInterceptor", "saving FirstInterceptor", "saved SecondInterceptor", "saved FirstInterceptor"],
                     db.Services.GetRequiredService<Calls>());
        // "saving" is raised twice, once per saving pass, then "saved" and "accepted" once each.
        Assert.Equal(["saving", "saving", "saved", "accepted 1"], raised);
        Assert.NotEqual(default, item.DateCreated);
        Assert.Equal(EntityState.Unchanged, context.Entry(item).State);
        await using var other = db.Create();
        // A second context reading the same stamp shows the stamp was saved, not only set in
        // memory.
        Assert.Equal(item.DateCreated, (await other.Items.SingleAsync()).DateCreated);
    }

    public static TheoryData<string, Type> Violations => new()
    {
        { "unique", typeof(PlatformDbContextUniqueConstraintException) },
        { "null", typeof(PlatformDbContextCannotInsertNullException) },
        { "foreign key", typeof(PlatformDbContextReferenceConstraintException) },
    };

    [Theory]
    [MemberData(nameof(Violations))]
    public async Task Save_MapsTheSqliteErrorToItsPlatformException(string violation, Type expected)
    {
        using var db = new Db();
        await using (var seed = db.Create())
        {
            seed.Items.Add(new Item { Name = "taken" });
            await seed.SaveChangesAsync();
        }
        await using var context = db.Create();
        // "unique" repeats the seeded name, "null" leaves the required name null, and the fallback
        // points ParentId at a Guid with no matching row.
        context.Items.Add(violation switch
        {
            "unique" => new Item { Name = "taken" },
            "null" => new Item { Name = null! },
            _ => new Item { Name = "child", ParentId = Guid.NewGuid() },
        });

        var exception = await Record.ExceptionAsync(() => context.SaveChangesAsync());

        Assert.IsType(expected, exception);
    }

    /// <summary>
    /// Example: with UpdateWins and a rename, "mine" overwrites "theirs"; with UpdateWins and a
    /// delete, the save throws and no row is left; DeleteWinsThenUpdateWins accepts the delete
    /// without an exception.
    /// </summary>
    public static TheoryData<ConcurrencyMode?, bool, string?, Type?> Conflicts => new()
    {
        // mode, the other writer deletes the row (else renames it), the name stored at the end, the exception
        { ConcurrencyMode.UpdateWins, false, "mine", null },
        { ConcurrencyMode.DatabaseWins, false, "theirs", null },
        { ConcurrencyMode.DeleteWinsThenUpdateWins, true, null, null },
        { ConcurrencyMode.UpdateWins, true, null, typeof(PlatformDbContextConcurrencyException) },
        { ConcurrencyMode.Retry, false, "theirs", typeof(PlatformDbContextConcurrencyException) },
        { null, false, "theirs", typeof(PlatformDbContextConcurrencyException) },
    };

    [Theory]
    [MemberData(nameof(Conflicts))]
    public async Task Save_ResolvesAConflictByTheConcurrencyMode(ConcurrencyMode? mode, bool otherDeletes, string? stored, Type? expected)
    {
        using var db = new Db();
        var id = Guid.NewGuid();
        await using (var seed = db.Create())
        {
            seed.Items.Add(new Item { Id = id, Name = "first" });
            await seed.SaveChangesAsync();
        }
        // Reads the row while its name is still "first", so its later update meets a row the other
        // writer has changed or removed.
        await using var mine = db.Create(mode);
        var item = await mine.Items.SingleAsync();
        // A separate context with no mode commits its change before this test's save.
        await using (var theirs = db.Create())
        {
            var row = await theirs.Items.SingleAsync();
            if (otherDeletes)
                theirs.Remove(row);
            else
                row.Name = "theirs";
            await theirs.SaveChangesAsync();
        }

        item.Name = "mine";
        var exception = await Record.ExceptionAsync(() => mine.SaveChangesAsync());

        Assert.Equal(expected, exception?.GetType());
        await using var check = db.Create();
        Assert.Equal(stored, (await check.Items.SingleOrDefaultAsync())?.Name);
    }

    [Fact]
    public async Task TablesOrderedForAppendAndDelete_IncludeASelfReferencingTable()
    {
        using var db = new Db();
        await using var context = db.Create();

        // Run on another task with a ten-second bound, so an ordering that never ends on the
        // self-referencing table fails the test instead of hanging it.
        var (append, delete) = await Task.Run(() => (context.GetTablesOrderedForAppend().Select(t => t.Name).ToArray(),
                                                     context.GetTablesOrderedForDelete().Select(t => t.Name).ToArray()))
                                         .WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains("Items", append);
        Assert.Contains("Items", delete);
    }

    [Fact]
    public void AddDbContextsInAssembly_RegistersAContextMarkedTwice()
    {
        // Scans the assembly holding the context with two registration attributes; a factory
        // descriptor must be present for it.
        var services = new ServiceCollection().AddDbContextsInAssembly(typeof(TwiceRegisteredContext));

        Assert.Contains(services, d => d.ServiceType == typeof(IDbContextFactory<TwiceRegisteredContext>));
    }
}
