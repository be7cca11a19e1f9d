using Platform.MessageBus.Data;
using Platform.MessageBus.Queryable;
using Platform.Modules.Abstract;

using Microsoft.Extensions.DependencyInjection;

namespace MessageBusData.Tests;

public class DataTests
{
    /// <summary>
    /// A serving node with the context and a using node, over TCP.
    /// </summary>
    internal static (Node Server, Node Client) Connect()
    {
        var port = RunningProgram.FreePort();
        var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        return (server, client);
    }

    [Fact]
    public async Task DataSet_SendsItsWhereAndEveryOrderKey_ToTheDataServer()
    {
        var (server, client) = Connect();
        await using var _s = server;
        await using var _c = client;
        var dataServer = new NoteDataServer(server.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(), server.Bus, server.Services.GetRequiredService<IServiceScopeFactory>());
        _ = ((IModuleTask)dataServer).RunAsync(server.Token);
        var notes = new NoteDataClient(client.Bus);
        await client.WaitForHostAsync(server.Name, "MessageBusDataService_Note");
        await notes.CreateAsync(new Note { Text = "first" }, default);
        await notes.CreateAsync(new Note { Text = "second" }, default);

        var set = new MessageBusSet<Note>(notes);
        var found = await set.Where(n => n.Text == "second").ExecuteAsync(default);
        Assert.Equal(2, found.TotalCount);
        Assert.Equal("second", Assert.Single(found.Entities).Text);
        var ordered = await set.OrderByDescending(n => n.Text).ThenBy(n => n.Id).ExecuteAsync(default);
        Assert.Equal(["second", "first"], ordered.Entities.Select(n => n.Text));
    }
}
