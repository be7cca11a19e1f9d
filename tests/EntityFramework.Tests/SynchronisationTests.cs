/*
 * Tests two-site synchronisation between two in-memory SQLite databases, plus the change stamps
 * set by DatabaseContext. Create names each context "A" or "B" from its connection, and that name
 * becomes HostName and HostFullName. SyncAsync runs one direction: the target builds a request,
 * the source answers it and the target applies the answer in sync mode. The tests check that the
 * newer edit wins on both sites, that deletes travel as soft deletes and that a row refused by a
 * foreign key is sent again.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.EntityFramework;
using Platform.EntityFramework.BusinessLogic;
using Platform.EntityFramework.Conversions;
using Platform.EntityFramework.Synchronisation;

namespace EntityFramework.Tests;

public class Doc : ISyncState
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public bool IsDeleted { get; set; }
    public DateTimeOffset LastChangeDate { get; set; }
    public string? LastChangeOrigin { get; set; }
}

/// <summary>A row kept at each site alone, which synced pages point at.</summary>
public class Owner
{
    public Guid Id { get; set; }
}

/// <summary>
/// OwnerId refers to Owner, which is not synchronised. A page that arrives before its owner
/// therefore fails the foreign key at the receiving site.
/// </summary>
public class Page : ISyncState
{
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public Owner? Owner { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset LastChangeDate { get; set; }
    public string? LastChangeOrigin { get; set; }
}

/// <summary>
/// The site name supplies both HostName and HostFullName.
/// </summary>
public class SyncContext(DbContextOptions options, string site) : DbContext(options), IDbContextWithSynchronisation
{
    public DbSet<Doc> Docs => Set<Doc>();
    public DbSet<Page> Pages => Set<Page>();
    public DbSet<Owner> Owners => Set<Owner>();
    public DbSet<SyncHistory> SyncHistory => Set<SyncHistory>();

    public string ServiceName => "Tests";
    public string HostName => site;
    public string InstanceName => "";
    public string HostFullName => site;
    public bool IsInSynchronisationContext { get; set; }

    /// <summary>SQLite compares no DateTimeOffset; the platform's UTC converter stores them as comparable dates.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) =>
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetUtcDateTimeConverter>();
}

/// <summary>A row that takes the sync stamps through the interface alone.</summary>
public class Stamped : Platform.EntityFramework.Abstract.IEntitySync
{
    public Guid Id { get; set; }
    public DateTimeOffset LastChangeDate { get; set; }
    public string LastChangeOrigin { get; set; } = "";
}

public class FixedTimestamp : Platform.Services.ITimestampService
{
    /// <summary>
    /// The fixed value lets the stamping test compare the date exactly.
    /// </summary>
    public DateTimeOffset GetNextTimestamp() => new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
}

public class StampingContext(DbContextOptions options) : Platform.EntityFramework.Implementation.DatabaseContext(options, new FixedTimestamp())
{
    public DbSet<Stamped> Rows => Set<Stamped>();
    public override string? Origin => "A";

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder) =>
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetUtcDateTimeConverter>();
}

[Collection("Db")]
public class SynchronisationTests : IDisposable
{
    /// <summary>
    /// BusinessLogicSynchronisation is registered as the open generic IBusinessLogic, which Create
    /// passes to UseBusinessLogic through Db.Services.
    /// </summary>
    private readonly Db Db = new(s => s.AddSingleton(typeof(IBusinessLogic<>), typeof(BusinessLogicSynchronisation<>)));
    /// <summary>
    /// An in-memory SQLite database lives only as long as its connection is open. Each site's
    /// connection is therefore opened in the constructor and kept until Dispose, and every context
    /// shares it.
    /// </summary>
    private readonly SqliteConnection SiteA = new("Data Source=:memory:");
    private readonly SqliteConnection SiteB = new("Data Source=:memory:");

    public SynchronisationTests()
    {
        foreach (var site in new[] { SiteA, SiteB })
        {
            site.Open();
            using var context = Create(site);
            context.Database.EnsureCreated();
        }
    }

    public void Dispose()
    {
        Db.Dispose();
        SiteA.Dispose();
        SiteB.Dispose();
    }

    /// <summary>
    /// The connection decides the site name: SiteA gives "A" and any other gives "B". With caching
    /// off, EF Core builds internal services for each options instance rather than reusing a cached
    /// set.
    /// </summary>
    private SyncContext Create(SqliteConnection site) => new(new DbContextOptionsBuilder<SyncContext>()
        .UseSqlite(site)
        .EnableServiceProviderCaching(false)
        .UseSavePipeline()
        .UseExceptionProcessing(Db.Services)
        .UseBusinessLogic<SyncContext>(Db.Services)
        .Options, site == SiteA ? "A" : "B");

    /// <summary>One pass from <paramref name="source"/> to <paramref name="target"/>, as the two sites exchange it.</summary>
    private async Task SyncAsync(SqliteConnection source, SqliteConnection target)
    {
        await using var from = Create(source);
        await using var to = Create(target);
        // The target asks first, so the request reflects what the target already holds. The source
        // answers against that request.
        var request = await to.CreateSyncRequestAsync(from.HostFullName, default);
        var response = await from.CreateSyncResponseAsync(to.HostFullName, request, default);
        // The flag is set on the target before the response is applied.
        to.IsInSynchronisationContext = true;
        await to.ProcessSyncResponseAsync(from.HostFullName, request, response, null, default);
    }

    private async Task<Doc[]> DocsAsync(SqliteConnection site)
    {
        await using var context = Create(site);
        // Ordering by Title gives a fixed order for the array comparisons, with "made at A" before
        // "made at B".
        return await context.Docs.OrderBy(d => d.Title).ToArrayAsync();
    }

    [Fact]
    public async Task TwoSites_ExchangeTheirRows_TheNewerChangeWins_AndDeletesTravelAsSoftDeletes()
    {
        var id = Guid.NewGuid();
        await using (var a = Create(SiteA))
        {
            a.Docs.Add(new Doc { Id = id, Title = "made at A" });
            await a.SaveChangesAsync();
        }
        await using (var b = Create(SiteB))
        {
            b.Docs.Add(new Doc { Title = "made at B" });
            await b.SaveChangesAsync();
        }

        // One pass each way leaves both sites holding both rows.
        await SyncAsync(SiteA, SiteB);
        await SyncAsync(SiteB, SiteA);

        Assert.Equal(["made at A", "made at B"], (await DocsAsync(SiteA)).Select(d => d.Title));
        // Each row keeps the origin of the site that made it, not of the site that received it.
        Assert.Equal(["A", "B"], (await DocsAsync(SiteB)).Select(d => d.LastChangeOrigin));

        // B edits first, A edits later: A's change is the newer one on both sites.
        foreach (var (site, title) in new[] { (SiteB, "edited at B"), (SiteA, "edited at A") })
        {
            await using var context = Create(site);
            (await context.Docs.SingleAsync(d => d.Id == id)).Title = title;
            await context.SaveChangesAsync();
        }
        // This pass carries B's older edit to A, which holds the newer edit. The next pass carries
        // A's edit to B, where it is the newer one.
        await SyncAsync(SiteB, SiteA);
        await SyncAsync(SiteA, SiteB);
        Assert.Equal("edited at A", (await DocsAsync(SiteB)).Single(d => d.Id == id).Title);
        Assert.Equal("edited at A", (await DocsAsync(SiteA)).Single(d => d.Id == id).Title);

        await using (var a = Create(SiteA))
        {
            // The removal reaches B as a row that is still present with IsDeleted set, not as a
            // missing row.
            a.Docs.Remove(await a.Docs.SingleAsync(d => d.Id == id));
            await a.SaveChangesAsync();
        }
        await SyncAsync(SiteA, SiteB);
        Assert.True((await DocsAsync(SiteB)).Single(d => d.Id == id).IsDeleted);
    }

    [Fact]
    public async Task ARowThatFailsItsForeignKey_IsSentAgainOnTheNextSync()
    {
        var owner = Guid.NewGuid();
        await using (var a = Create(SiteA))
        {
            a.Owners.Add(new Owner { Id = owner });
            a.Pages.Add(new Page { OwnerId = owner });
            await a.SaveChangesAsync();
        }

        // B has no copy of the owner, so the page fails its foreign key there and B stays without
        // pages.
        await SyncAsync(SiteA, SiteB);
        await using (var b = Create(SiteB))
        {
            Assert.Empty(await b.Pages.ToArrayAsync());
            // The owner is added at B by hand, since Owner rows never sync.
            b.Owners.Add(new Owner { Id = owner });
            await b.SaveChangesAsync();
        }
        // The page arrives on this pass, which shows the earlier failure did not mark it as
        // received.
        await SyncAsync(SiteA, SiteB);

        await using var check = Create(SiteB);
        Assert.Equal(owner, (await check.Pages.SingleAsync()).OwnerId);
    }

    [Fact]
    public async Task DatabaseContext_StampsARowThatImplementsOnlyTheSyncInterface()
    {
        using var site = new SqliteConnection("Data Source=:memory:");
        site.Open();
        // A bare StampingContext with none of the sync options the other tests use.
        await using var context = new StampingContext(new DbContextOptionsBuilder<StampingContext>().UseSqlite(site).Options);
        context.Database.EnsureCreated();
        var row = context.Rows.Add(new Stamped()).Entity;

        await context.SaveChangesAsync();

        // The row implements only IEntitySync, yet it gets the context's Origin and the timestamp
        // service's value on save.
        Assert.Equal(("A", new FixedTimestamp().GetNextTimestamp()), (row.LastChangeOrigin, row.LastChangeDate));
    }
}
