using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Platform.MessageBus.Rest;
using MasterEntity = Platform.MessageBus.Rest.Master.MessageBusRestMasterEntityHandler<MessageBusData.Tests.Note>;

namespace MessageBusData.Tests;

public class RestTests
{
    [Fact]
    public async Task RestMaster_GetsOrCreates_GetsTheContext_AndHearsChanges()
    {
        var port = RunningProgram.FreePort();
        await using var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        var slave = new ShopSlave(server.Bus);
        // The two nodes pass ShopData in opposite positions of SetLocalTopics.
        server.Bus.SetLocalTopics(Topics.Of("ShopData"), null);
        await using var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        var master = new ShopMaster(client.Bus);
        var notes = new MasterEntity(client.Bus, "ShopData", "Shop");
        client.Bus.SetLocalTopics(null, Topics.Of("ShopData"));
        // Each side waits for the other's registration before any request is sent.
        await client.WaitForHostAsync(server.Name, "ShopData");
        await server.WaitForHostAsync(client.Name, "ShopData");

        var made = await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default);
        Assert.True(made.IsNew);
        Assert.False((await notes.GetOrCreateAsync("Text == \"c\"", new Note { Text = "c" }, null!, default)).IsNew);

        // An empty where for Note's full type name selects every note.
        var all = await master.GetAsync(new MessageBusRestQuerySelection { Where = new() { [typeof(Note).FullName!] = "" } }, default);
        Assert.Equal("c", ((Note)Assert.Single(all.Changes).Entity).Text);

        var initial = await master.SubscribeChanges().All().Timeout(TimeSpan.FromSeconds(20)).LoadAsync(default);
        // Empty though a note exists: the initial load of this subscription holds no changes.
        Assert.Empty(initial.Changes);

        // Subscribed before raising, so the change is not missed.
        var heard = master.ChangedObservable.FirstAsync().ToTask();
        await slave.RaiseChangedAsync(new MessageBusRestChangeCollection { Tag = "t", Changes = [] }, default);
        Assert.Equal("t", (await heard.WaitAsync(TimeSpan.FromSeconds(20))).Tag);
    }
}
