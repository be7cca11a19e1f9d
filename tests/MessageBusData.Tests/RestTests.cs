using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Platform.MessageBus.Rest;
using Platform.MessageBus.Rest.Master.Queryable;
using MasterEntity = Platform.MessageBus.Rest.Master.MessageBusRestMasterEntityHandler<MessageBusData.Tests.Note>;

namespace MessageBusData.Tests;

public class RestTests
{
    [Fact]
    public async Task RestMaster_CreatesReadsUpdatesAndDeletesThroughTheSlaveHandlers_AndHearsChanges()
    {
        var port = Node.FreePort();
        await using var server = new Node("server", true, ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        var slave = new ShopSlave(server.Bus);
        server.Bus.SetLocalTopics(Topics.Of("ShopData"), null);
        await using var client = new Node("client", false, ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        var master = new ShopMaster(client.Bus);
        var notes = new MasterEntity(client.Bus, "ShopData", "Shop");
        client.Bus.SetLocalTopics(null, Topics.Of("ShopData"));
        await client.WaitForHostAsync(server.Name, "ShopData");
        await server.WaitForHostAsync(client.Name, "ShopData");

        var created = await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<Note> { Create = [new Note { Text = "a" }, new Note { Text = "b" }] }, default);
        Assert.All(created, n => Assert.True(n.Id > 0));

        var found = await notes.Query.Where(n => n.Text == "b").ExecuteAsync(default);
        Assert.Equal(2, found.TotalCount);
        var b = Assert.Single(found.Entities);

        b.Text = "bb";
        await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<Note> { Update = [b] }, default);
        Assert.Equal("bb", (await notes.GetOneAsync(new Note { Id = b.Id }, default)).Text);

        var made = await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default);
        Assert.True(made.IsNew);
        Assert.False((await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default)).IsNew);

        await notes.SaveChangesAsync(new MessageBusEntityUpdateCollection<Note> { Delete = [b] }, default);
        Assert.Null(await notes.GetOneAsync(new Note { Id = b.Id }, default));

        var all = await master.GetAsync(new MessageBusRestQuerySelection { Where = new() { [typeof(Note).FullName!] = "" } }, default);
        Assert.Equal(["a", "c"], all.Changes.Select(c => ((Note)c.Entity).Text).Order());

        var heard = master.ChangedObservable.FirstAsync().ToTask();
        await slave.RaiseChangedAsync(new MessageBusRestChangeCollection { Tag = "t", Changes = [] }, default);
        Assert.Equal("t", (await heard.WaitAsync(TimeSpan.FromSeconds(20))).Tag);
    }
}
