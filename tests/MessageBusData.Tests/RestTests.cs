/*
 * Checks the Shop REST master against the Shop slave across two nodes over TCP: get-or-create, a
 * whole-context get, the change feed and a raised change event, and queries with escaped text, a
 * date comparison and a count beyond the page. The server node builds a ShopSlave and lists
 * ShopData among its served topics; the client builds a ShopMaster, lists ShopData among its used
 * topics and waits until the server hosts it. Each test disposes both nodes at its end through
 * await using. The aliases separate the Note entity handler in the Rest.Master namespace
 * (MasterEntity) from the one in the Rest namespace (RestEntity).
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Platform.MessageBus.Rest;
using Platform.MessageBus.Rest.Master.Queryable;
using MasterEntity = Platform.MessageBus.Rest.Master.MessageBusRestMasterEntityHandler<MessageBusData.Tests.Note>;
using RestEntity = Platform.MessageBus.Rest.MessageBusRestMasterEntityHandler<MessageBusData.Tests.Note>;
using RestQuery = Platform.MessageBus.Rest.Queryable.QueryExtensions;

namespace MessageBusData.Tests;

public class RestTests
{
    [Fact]
    public async Task RestMaster_GetsOrCreates_GetsTheContext_AndHearsChanges()
    {
        var port = RunningProgram.FreePort();
        await using var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        // The slave is kept in a local so the test can raise a change through it later.
        var slave = new ShopSlave(server.Bus);
        // Served topics go in the first argument and used topics in the second, as the client's
        // call with null first shows.
        server.Bus.SetLocalTopics(Topics.Of("ShopData"), null);
        await using var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        var master = new ShopMaster(client.Bus);
        var notes = new MasterEntity(client.Bus, "ShopData", "Shop");
        client.Bus.SetLocalTopics(null, Topics.Of("ShopData"));
        await client.WaitForHostAsync(server.Name, "ShopData");
        // This test also waits the other way, for the server to see the client on ShopData, before
        // any call; ConnectAsync waits only in the client's direction.
        await server.WaitForHostAsync(client.Name, "ShopData");

        // The first call finds no note matching the filter and creates one, so IsNew is true; the
        // second, with the same filter, finds it and reports IsNew false.
        var made = await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default);
        Assert.True(made.IsNew);
        Assert.False((await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default)).IsNew);

        // An empty filter keyed by the Note type's full name asks for every Note, and the single
        // change shows that the two get-or-create calls left exactly one note.
        var all = await master.GetAsync(new MessageBusRestQuerySelection { Where = new() { [typeof(Note).FullName!] = "" } }, default);
        Assert.Equal("c", ((Note)Assert.Single(all.Changes).Entity).Text);

        // The subscription's first load, bounded by a 20 second timeout, is expected to carry no
        // changes even though a note exists.
        var initial = await master.SubscribeChanges().All().Timeout(TimeSpan.FromSeconds(20)).LoadAsync(default);
        Assert.Empty(initial.Changes);

        // FirstAsync().ToTask() subscribes at once, so the listener is in place before the slave
        // raises; the tag "t" identifies the raised collection on arrival.
        var heard = master.ChangedObservable.FirstAsync().ToTask();
        await slave.RaiseChangedAsync(new MessageBusRestChangeCollection { Tag = "t", Changes = [] }, default);
        Assert.Equal("t", (await heard.WaitAsync(TimeSpan.FromSeconds(20))).Tag);
    }

    /// <summary>
    /// A serving node with the Shop slave and a using node with the Shop master, over TCP.
    /// </summary>
    private static async Task<(Node Server, Node Client, ShopMaster Master)> ConnectAsync()
    {
        var port = RunningProgram.FreePort();
        var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        _ = new ShopSlave(server.Bus);
        server.Bus.SetLocalTopics(Topics.Of("ShopData"), null);
        var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        var master = new ShopMaster(client.Bus);
        client.Bus.SetLocalTopics(null, Topics.Of("ShopData"));
        await client.WaitForHostAsync(server.Name, "ShopData");
        return (server, client, master);
    }

    [Fact]
    public async Task RestMaster_FindsATextWithQuotesAndABackslash()
    {
        var (server, client, master) = await ConnectAsync();
        await using var _s = server;
        await using var _c = client;
        // RestEntity writes through the ShopMaster under the Shop context name.
        var notes = new RestEntity(master, "Shop");
        await notes.CreateAsync(new Note { Text = "say \"hi\" in C:\\new" }, default);

        // The text is looked up two ways, through MasterEntity's Query with ExecuteAsync and
        // through RestQuery.FirstOrDefaultAsync on the RestEntity, and both must keep the quotes
        // and the backslash intact.
        var found = await new MasterEntity(client.Bus, "ShopData", "Shop").Query.Where(n => n.Text == "say \"hi\" in C:\\new").ExecuteAsync(default);
        Assert.Equal("say \"hi\" in C:\\new", Assert.Single(found.Entities).Text);
        Assert.NotNull(await RestQuery.FirstOrDefaultAsync(notes, n => n.Text == "say \"hi\" in C:\\new"));
    }

    [Fact]
    public async Task RestMaster_FindsByADate()
    {
        var (server, client, master) = await ConnectAsync();
        await using var _s = server;
        await using var _c = client;
        var notes = new RestEntity(master, "Shop");
        // The stored Due is one second after since, so only a strict greater-than comparison done
        // on dates matches it.
        await notes.CreateAsync(new Note { Text = "due", Due = new DateTime(2026, 1, 2, 3, 4, 5) }, default);
        var since = new DateTime(2026, 1, 2, 3, 4, 4);

        // The null-conditional Text makes a miss fail the assertion with null rather than throw.
        Assert.Equal("due", (await RestQuery.FirstOrDefaultAsync(notes, n => n.Due > since))?.Text);
    }

    [Fact]
    public async Task RestMaster_CountsEveryMatch_NotTheReturnedPage()
    {
        var (server, client, master) = await ConnectAsync();
        await using var _s = server;
        await using var _c = client;
        var notes = new RestEntity(master, "Shop");
        foreach (var text in new[] { "a", "a", "b" })
            await notes.CreateAsync(new Note { Text = text }, default);

        // Both counts run on queries limited by Take(1) and both expect 2, the number of "a"
        // notes, not the page size.
        var page = (MessageBusSet<Note>)new MasterEntity(client.Bus, "ShopData", "Shop").Query.Take(1);
        Assert.Equal(2, await page.CountAsync(n => n.Text == "a"));
        // The result of Take on the RestEntity is cast back to the entity handler interface so the
        // RestQuery.CountAsync overload applies.
        Assert.Equal(2, await RestQuery.CountAsync((IMessageBusRestMasterEntityHandler<Note>)notes.Take(1), n => n.Text == "a"));
    }
}
