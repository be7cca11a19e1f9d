/*
 * Runs the Note data server on one in-process node and its data client on another, linked by TCP
 * on a free local port, then checks that queries built with MessageBusSet reach the server intact.
 * Each test calls Connect and disposes both nodes at its end through await using. It then waits
 * until the client sees the server hosting the Note data service before making its first call. The
 * last test checks the REST query translator alone, with no nodes.
 */
using Platform.MessageBus.Data;
using Platform.MessageBus.Queryable;
using Platform.Modules.Abstract;

using Microsoft.Extensions.DependencyInjection;

namespace MessageBusData.Tests;

public class DataTests
{
    /// <summary>
    /// A serving node that runs the Note data server and a using node with its data client, over TCP.
    /// </summary>
    internal static (Node Server, Node Client, NoteDataClient Notes) Connect()
    {
        // Each call picks its own free port, so each server and client pair gets its own endpoint:
        // the server listens on it and the client's main connection points at it.
        var port = RunningProgram.FreePort();
        var server = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
        var dataServer = new NoteDataServer(server.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(), server.Bus, server.Services.GetRequiredService<IServiceScopeFactory>());
        // The returned task is not awaited, so Connect returns while the data server keeps running
        // on the server node's token.
        _ = ((IModuleTask)dataServer).RunAsync(server.Token);
        return (server, client, new NoteDataClient(client.Bus));
    }

    [Fact]
    public async Task DataSet_SendsItsWhereAndEveryOrderKey_ToTheDataServer()
    {
        var (server, client, notes) = Connect();
        await using var _s = server;
        await using var _c = client;
        await client.WaitForHostAsync(server.Name, "MessageBusDataService_Note");
        await notes.CreateAsync(new Note { Text = "first" }, default);
        await notes.CreateAsync(new Note { Text = "second" }, default);

        var set = new MessageBusSet<Note>(notes);
        var found = await set.Where(n => n.Text == "second").ExecuteAsync(default);
        Assert.Equal(2, found.TotalCount);
        Assert.Equal("second", Assert.Single(found.Entities).Text);
        // Descending Text puts "second" before "first", the opposite of insertion order, so the
        // expected order shows the server applied the first key; ThenBy on Id only breaks ties.
        var ordered = await set.OrderByDescending(n => n.Text).ThenBy(n => n.Id).ExecuteAsync(default);
        Assert.Equal(["second", "first"], ordered.Entities.Select(n => n.Text));
    }

    [Fact]
    public async Task DataSet_FindsATextWithQuotesAndABackslash()
    {
        var (server, client, notes) = Connect();
        await using var _s = server;
        await using var _c = client;
        await client.WaitForHostAsync(server.Name, "MessageBusDataService_Note");
        // The stored text holds double quotes and a backslash, which have to survive being turned
        // into a filter expression and read back.
        await notes.CreateAsync(new Note { Text = "say \"hi\" in C:\\new" }, default);

        var found = await new MessageBusSet<Note>(notes).Where(n => n.Text == "say \"hi\" in C:\\new").ExecuteAsync(default);
        Assert.Equal("say \"hi\" in C:\\new", Assert.Single(found.Entities).Text);
    }

    [Fact]
    public async Task DataSet_CountsEveryMatch_NotTheReturnedPage()
    {
        var (server, client, notes) = Connect();
        await using var _s = server;
        await using var _c = client;
        await client.WaitForHostAsync(server.Name, "MessageBusDataService_Note");
        foreach (var text in new[] { "a", "a", "b" })
            await notes.CreateAsync(new Note { Text = text }, default);

        // The cast back to MessageBusSet reaches CountAsync; the expected 2 counts both "a" notes,
        // not the one-row page Take(1) asks for.
        var page = (MessageBusSet<Note>)new MessageBusSet<Note>(notes).Take(1);
        Assert.Equal(2, await page.CountAsync(n => n.Text == "a"));
    }

    [Fact]
    public void RestQueryTranslator_SendsEveryOrderKey()
    {
        // Text appears twice among three keys, so the check covers every key in order, duplicates
        // included.
        var query = new[] { new Note() }.AsQueryable().OrderByDescending(n => n.Text).ThenBy(n => n.Id).ThenByDescending(n => n.Text);

        var selection = new Platform.MessageBus.Rest.Queryable.QueryTranslator().Translate(query.Expression);

        // Each key comes out as the property name followed by ASC or DESC.
        Assert.Equal(["Text DESC", "Id ASC", "Text DESC"], selection.Order);
    }
}
